/*
 * Keeps a TCP session to the tracking server running on a background thread. start copies the
 * settings and runs conectar, which loops: bring up the network, connect and log in through
 * conectarsocket, poll twice a second until the link or network drops, close, and retry while
 * reconect is set. Incoming bytes arrive in asynchronous read callbacks (onreceive), are appended
 * to the shared string buf and cut at each closing </R> tag, and every complete message is parsed
 * as XML and raised as a map, chat or error event. Outgoing chat and points of interest are
 * wrapped in <R> envelopes and written to the same stream under a lock on it. Also here: a wrapper
 * that shows or hides the soft input panel, a helper that runs queued calls with arguments on a
 * control's thread, and a result enum for cradle tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Net;
using System.Xml;
using System.Runtime.InteropServices;
namespace telnorio
{
    /// <summary>
    /// Connection flags (m_server, m_runing, m_iden) are shared without locking between the caller,
    /// the worker thread running conectar and the read-callback thread. Events are raised on
    /// whichever of these threads notices the change, so UI subscribers may be called off the UI
    /// thread.
    /// </summary>
    public class Cliente
    {

        public delegate void DatosRecibidosEventHandler(string datos);
        public delegate void chatRecibidosEventHandler(string datos);
        public delegate void onreddownEventHandler();
        public delegate void onredupEventHandler();
        public delegate void playonstopoffEventHandler();
        public delegate void playoffstoponEventHandler();
        public delegate void onserverupEventHandler();
        public delegate void onserverdownEventHandler();
        public delegate void infoEventHandler(string datos);
        /// <summary>
        /// maparecibido passes the decoded Bitmap, which is null when decoding failed, together
        /// with the MemoryStream that holds the raw decoded image bytes.
        /// </summary>
        public delegate void maparecibidoEventHandler(Bitmap foto, MemoryStream datos);
        /// <summary>
        /// Backing fields for the events below; raising code checks each for null and then calls it
        /// directly.
        /// </summary>
        private onreddownEventHandler onreddownEvent;
        private onredupEventHandler onredupEvent;
        private playonstopoffEventHandler playonstopoffEvent;
        private onserverupEventHandler onserverupEvent;
        private onserverdownEventHandler onserverdownEvent;
        private infoEventHandler infoEvent;
        private DatosRecibidosEventHandler DatosRecibidosEvent;
        private maparecibidoEventHandler maparecibidoEvent;
        private chatRecibidosEventHandler chatRecibidosEvent;
        private playoffstoponEventHandler playoffstoponEvent;

        /// <summary>
        /// Each add and remove locks this, so two threads subscribing at the same moment cannot
        /// overwrite each other's combined delegate.
        /// </summary>
        public event onredupEventHandler onredup
        {
            add
            {
                lock (this)
                {
                    this.onredupEvent = (onredupEventHandler)Delegate.Combine(this.onredupEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.onredupEvent = (onredupEventHandler)Delegate.Remove(this.onredupEvent, value);
                }
            }
        }

        public event infoEventHandler info
        {
            add
            {
                lock (this)
                {
                    this.infoEvent = (infoEventHandler)Delegate.Combine(this.infoEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.infoEvent = (infoEventHandler)Delegate.Remove(this.infoEvent, value);
                }
            }
        }

        public event DatosRecibidosEventHandler DatosRecibidos
        {
            add
            {
                lock (this)
                {
                    this.DatosRecibidosEvent = (DatosRecibidosEventHandler)Delegate.Combine(this.DatosRecibidosEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.DatosRecibidosEvent = (DatosRecibidosEventHandler)Delegate.Remove(this.DatosRecibidosEvent, value);
                }
            }
        }

        public event onserverdownEventHandler onserverdown
        {
            add
            {
                lock (this)
                {
                    this.onserverdownEvent = (onserverdownEventHandler)Delegate.Combine(this.onserverdownEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.onserverdownEvent = (onserverdownEventHandler)Delegate.Remove(this.onserverdownEvent, value);
                }
            }
        }

        public event chatRecibidosEventHandler chatRecibidos
        {
            add
            {
                lock (this)
                {
                    this.chatRecibidosEvent = (chatRecibidosEventHandler)Delegate.Combine(this.chatRecibidosEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.chatRecibidosEvent = (chatRecibidosEventHandler)Delegate.Remove(this.chatRecibidosEvent, value);
                }
            }
        }

        public event playonstopoffEventHandler playonstopoff
        {
            add
            {
                lock (this)
                {
                    this.playonstopoffEvent = (playonstopoffEventHandler)Delegate.Combine(this.playonstopoffEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.playonstopoffEvent = (playonstopoffEventHandler)Delegate.Remove(this.playonstopoffEvent, value);
                }
            }
        }

        public event maparecibidoEventHandler maparecibido
        {
            add
            {
                lock (this)
                {
                    this.maparecibidoEvent = (maparecibidoEventHandler)Delegate.Combine(this.maparecibidoEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.maparecibidoEvent = (maparecibidoEventHandler)Delegate.Remove(this.maparecibidoEvent, value);
                }
            }
        }
        public Cliente()
        {
        }

        /// <summary>
        /// Received text not yet closed by a &lt;/R&gt; tag; conectarsocket resets it for each new
        /// connection, so a partial message never carries over to the next session.
        /// </summary>
        string buf = "";
        /// <summary>
        /// Stream of the current connection; it is also the lock object shared by EnviarDatos,
        /// Enviariden and the EndRead/BeginRead calls in onreceive.
        /// </summary>
        System.Net.Sockets.NetworkStream Stm;
        /// <summary>
        /// Defaults only; start overwrites host, port, login and password from the configuration
        /// before each run.
        /// </summary>
        private string m_IPDelHost = "www.trackserver.example";
        private string m_PuertoDelHost = "1595";
        private string m_login = "Login";
        private string m_pass = "Pass";
        /// <summary>
        /// Loop condition of conectar; cleared by cerrar, by a failed start, or after one pass when
        /// reconect is false.
        /// </summary>
        private bool m_runing = false;
        /// <summary>
        /// True only after conectarsocket has written the login; any send or read failure and close
        /// clear it, which ends the polling loop in conectar.
        /// </summary>
        private bool m_server = false;
        /// <summary>
        /// When true, conectared tries to bring up the network before every connection attempt.
        /// </summary>
        private bool m_launch = true;
        private bool m_reconect = true;
        private bool m_net = false;
        /// <summary>
        /// Mirrors the lifetime of conectar: set when it begins and cleared when it returns.
        /// </summary>
        private bool m_threadlive = false;
        private bool m_threadlive2 = false;
        /// <summary>
        /// Set once login bytes are written; EnviarDatos drops messages while it is false.
        /// </summary>
        private bool m_iden = false;
        /// <summary>
        /// Receive buffer of 1001 bytes, recreated per connection and reused by every BeginRead;
        /// onreceive also locks it while the bytes are converted.
        /// </summary>
        private byte[] stmbuffer = null;
        private long stmlength = 0;
        /// <summary>
        /// Result of the pending asynchronous read; close waits on it so no callback is still
        /// reading when the socket is gone.
        /// </summary>
        private IAsyncResult sincro = null;
        /// <summary>
        /// Stream of the last decoded map, set by XMLNodeToImage and handed to maparecibido
        /// handlers.
        /// </summary>
        private MemoryStream datosstream = null;
        System.Net.Sockets.TcpClient tcpclnt;
        /// <summary>
        /// Worker thread running conectar; it stays null until the first start, and start, cerrar
        /// and abortar catch the exception that a null causes.
        /// </summary>
        OpenNETCF.Threading.ThreadEx tcpThd = null;
        public event playoffstoponEventHandler playoffstopon
        {
            add
            {
                lock (this)
                {
                    this.playoffstoponEvent = (playoffstoponEventHandler)Delegate.Combine(this.playoffstoponEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.playoffstoponEvent = (playoffstoponEventHandler)Delegate.Remove(this.playoffstoponEvent, value);
                }
            }
        }
        public event onreddownEventHandler onreddown
        {
            add
            {
                lock (this)
                {
                    this.onreddownEvent = (onreddownEventHandler)Delegate.Combine(this.onreddownEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.onreddownEvent = (onreddownEventHandler)Delegate.Remove(this.onreddownEvent, value);
                }
            }
        }
        public event onserverupEventHandler onserverup
        {
            add
            {
                lock (this)
                {
                    this.onserverupEvent = (onserverupEventHandler)Delegate.Combine(this.onserverupEvent, value);
                }
            }
            remove
            {
                lock (this)
                {
                    this.onserverupEvent = (onserverupEventHandler)Delegate.Remove(this.onserverupEvent, value);
                }
            }
        }
        /// <summary>
        /// These properties are plain wrappers over the fields above, with no locking.
        /// </summary>
        public bool iden
        {
            get
            {
                bool t = m_iden;
                return t;
            }
            set
            {
                m_iden = value;
            }
        }

        public bool threadlive
        {
            get
            {
                bool t = m_threadlive;
                return t;
            }
            set
            {
                m_threadlive = value;
            }
        }

        public bool threadlive2
        {
            get
            {
                bool t = m_threadlive2;
                return t;
            }
            set
            {
                m_threadlive2 = value;
            }
        }

        public bool launch
        {
            get
            {
                bool t = m_launch;
                return t;
            }
            set
            {
                m_launch = value;
            }
        }

        public bool net
        {
            get
            {
                bool t = m_net;
                return t;
            }
            set
            {
                m_net = value;
            }
        }

        public bool reconect
        {
            get
            {
                bool t = m_reconect;
                return t;
            }
            set
            {
                m_reconect = value;
            }
        }

        public bool runing
        {
            get
            {
                bool t = m_runing;
                return t;
            }
            set
            {
                m_runing = value;
            }
        }

        public bool server
        {
            get
            {
                bool t = m_server;
                return t;
            }
            set
            {
                m_server = value;
            }
        }

        public string IPDelHost
        {
            get
            {
                string t = m_IPDelHost;
                return t;
            }
            set
            {
                m_IPDelHost = value;
            }
        }

        public string PuertoDelHost
        {
            get
            {
                string t = m_PuertoDelHost;
                return t;
            }
            set
            {
                m_PuertoDelHost = value;
            }
        }
        public string login
        {
            get
            {
                string t = m_login;
                return t;
            }
            set
            {
                m_login = value;
            }
        }

        public string pass
        {
            get
            {
                string t = m_pass;
                return t;
            }
            set
            {
                m_pass = value;
            }
        }
        /// <summary>
        /// Sends the login message and reports success as soon as the bytes are written; no reply
        /// from the server is read here. Login and password pass through textoxml, so characters
        /// such as &lt; or &amp; cannot break the XML. Stm must already be set: a null or broken
        /// stream lands in the catch, which marks the server down and raises onserverdown.
        /// </summary>
        public bool identifica()
        {
            try
            {
                string rt = "<R><I v=\"1.5\" d=\"3\"><l>" + textoxml(login) + "</l><p>" + textoxml(pass) + "</p></I></R>";
                // The message is encoded with the platform default code page, the same encoding
                // handledata uses when decoding replies.
                byte[] myReadBuffer = System.Text.Encoding.Default.GetBytes(rt);
                consola("identify");
                // If the stream cannot be written, nothing is sent and iden stays false, so later
                // EnviarDatos calls send nothing.
                if (Stm.CanWrite)
                {
                    Stm.Write(myReadBuffer, 0, myReadBuffer.Length);
                    Stm.Flush();
                    iden = true;
                    return true;
                }
                iden = false;
                return false;

            }
            catch (Exception e)
            {
                server = false;
                iden = false;
                if (onserverdownEvent != null)
                {
                    onserverdownEvent();
                }
                return false;
            }
        }
        /// <summary>
        /// Serialises the node back to text and reads it again with XmlTextReader, because that
        /// reader decodes base64 content in chunks through ReadBase64. Every chunk is appended to
        /// imageStream until ReadBase64 returns 0, and a Bitmap is built from the collected bytes.
        /// It returns null when no MAP element is found, when the image cannot be built, or on any
        /// other exception.
        /// </summary>
        public Bitmap XMLNodeToImage(XmlNode Nodo)
        {
            //Este método recibe un nodo xml en formato 64 bits y lo convierte a imagen, esto para bitmap, png, jpg, gif, etc.
            //El nodo debe de estar accesible al XMLNodeReader

            //Establecemos un buffer para los datos del Base64, aunque el buffer real debe ser multiplo de 3.
            int bytesDecodificados = 0;
            int posicionBytes = 0;
            // A 1 MB chunk; ReadBase64 may return fewer bytes per call, and the loop below keeps
            // reading until it returns 0, so larger images are still read in full.
            int bufferSize = 1024 * 1024;
            byte[] bufferImage = new byte[bufferSize];

            //Creamos un stream para las imagenes decodificadas
            bool xmlNodeMAPfound = false;
            MemoryStream imageStream = new MemoryStream();
            xmlNodeMAPfound = false;

            //Definimos un stream de sólo texto, escritor de texto
            StreamWriter txtStreamWriter;
            MemoryStream txtStream = new MemoryStream();

            //Usamos XmlTextReader para acceder a los métodos de acceso a base64
            XmlTextReader txtReader;

            try
            {
                //Inicializamos el writer de texto con el stream, y escribimos el xml del nodo
                txtStreamWriter = new StreamWriter(txtStream);
                txtStreamWriter.Write(Nodo.OuterXml);
                txtStreamWriter.Flush();
                //Ajustamos posición desde principio
                txtStream.Position = 0;

                //Creamos un reader de texto a partir de un stream de texto
                txtReader = new XmlTextReader(txtStream);

                //Buscamos el nodo que comienza con MAP
                while (txtReader.Read())
                {
                    //Si el nombre del nodo leido comienza con MAP, entonces hemos encontrado el inicio de nuestro mapa.
                    if (txtReader.Name == "MAP")
                    {
                        // Stops at the first element named MAP; when lenguaje calls this, that is
                        // the node itself, and the reader is left on it for ReadBase64.
                        xmlNodeMAPfound = true;
                        break;
                    }
                }

                //Si hemos encontrado el nodo
                if (xmlNodeMAPfound)
                {
                    posicionBytes = 0;

                    //Decodificamos los bytes devueltos (por 1024*1024)
                    bytesDecodificados = txtReader.ReadBase64(bufferImage, 0, bufferSize);
                    while (bytesDecodificados > 0)
                    {
                        //Guardamos en el stream los bytes devueltos
                        imageStream.Write(bufferImage, 0, bytesDecodificados);

                        //Limpiamos el buffer y leemos el siguiente grupo de bytes
                        Array.Clear(bufferImage, 0, bufferSize);
                        bytesDecodificados = txtReader.ReadBase64(bufferImage, 0, bufferSize);
                    }

                    try
                    {
                        // datosstream is assigned before the Bitmap is built, so even when the
                        // constructor throws and null is returned, maparecibido handlers still
                        // receive the decoded bytes.
                        imageStream.Position = 0;
                        datosstream = imageStream;
                        //Creamos la nueva imagen a partir del stream
                        return new Bitmap(imageStream);
                    }
                    catch (Exception e)
                    {
                        return null;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                return null;
            }

        }
        public bool IsDeviceCradled()
        {
            string hostName; // The host name for this machine.
            string ipAddr; // The IP address for this machine.
            try
            {
                // Obtain the name of the host for this machine.
                hostName = Dns.GetHostName();
                // Obtain this machine's IP address.
                IPHostEntry anIPHostEntry = Dns.GetHostByName(hostName);
                ipAddr = anIPHostEntry.AddressList[0].ToString();
                // Determine if this machine is connected to a network.
                if (ipAddr != IPAddress.Parse("127.0.0.1").ToString())
                {
                    net = true;
                    return true;
                }
                else
                {
                    net = false;
                    return false;
                }
            }
            catch (WebException e)
            {
                net = false;
                return false;
            }
            catch (Exception e)
            {
                net = false;
                return false;
            }
        }
        /// <summary>
        /// Splits the text at each "&lt;/R&gt;" and passes everything up to and including the tag
        /// (regreso + 4, the tag's length) to lenguaje. It returns the unfinished tail, which
        /// handledata stores back in buf. Example: "&lt;R&gt;a&lt;/R&gt;&lt;R&gt;b" sends
        /// "&lt;R&gt;a&lt;/R&gt;" to lenguaje and returns "&lt;R&gt;b". On an exception it returns
        /// "", which throws away the buffered partial message.
        /// </summary>
        public string buscados(string Datos)
        {
            //busca dentro de la cadena "Datos" un elemento (string) 
            //que comienze con <R> y termine en </R>
            //Si encuentra un elemento, lo pasa a lenguaje
            //y continua buscando hasta que ya no encuentre mas 
            try
            {
                int regreso = Datos.IndexOf("</R>");
                while (regreso >= 0)
                {
                    string elemento = Datos.Substring(0, regreso + 4);
                    lenguaje(elemento);
                    Datos = Datos.Substring(regreso + 4);
                    regreso = Datos.IndexOf("</R>");
                }
                return Datos;
            }
            catch (Exception e)
            {
                return "";
            }
        }
        /// <summary>
        /// Opens a new TcpClient, logs in, and posts the first asynchronous read, which starts the
        /// onreceive chain. The port string goes through Convert.ToInt32, so a non-numeric value
        /// throws into the catch. The finally block reports the outcome: onserverup only if the
        /// login write succeeded, otherwise onserverdown. On an exception onserverdown runs from
        /// both the catch and the finally, so its handlers get two calls.
        /// </summary>
        public void conectarsocket()
        {
            bool conectado = false;
            try
            {
                server = false;
                consola("connecting...");
                tcpclnt = new System.Net.Sockets.TcpClient();
                tcpclnt.Connect(IPDelHost, Convert.ToInt32(PuertoDelHost));
                consola("connect");

                // The text buffer and the receive buffer are reset for each connection, so bytes
                // from an earlier session are never mixed into this one.
                buf = "";
                stmbuffer = new byte[1001];
                try
                {
                    Stm = tcpclnt.GetStream();
                }
                catch (Exception e)
                {
                    consola("Server Fail...");
                }
                if (identifica() == true)
                {
                    conectado = true;
                    server = true;
                }
                else
                {
                    conectado = false;
                    server = false;
                }
                if (Stm.CanRead)
                {
                    // The read is posted even when the login failed; server is then false, so the
                    // polling loop in conectar ends at once and close shuts the socket.
                    sincro = Stm.BeginRead(stmbuffer, 0, stmbuffer.Length, new AsyncCallback(onreceive), null);
                }
                else
                {
                    server = false;
                }
            }
            catch (Exception e)
            {
                server = false;
                if (onserverdownEvent != null)
                {
                    onserverdownEvent();
                }
                consola("fail connect: " + e.ToString());
            }
            finally
            {
                if (conectado)
                {
                    if (onserverupEvent != null)
                    {
                        onserverupEvent();
                    }
                    consola("connected");
                }
                else
                {
                    if (onserverdownEvent != null)
                    {
                        onserverdownEvent();
                    }
                    consola("identify error");
                }
            }
        }
        /// <summary>
        /// Body of the worker thread. Each pass brings up the network, connects and logs in, then
        /// sleeps 500 ms at a time while the server link holds, the device still has an address and
        /// runing is set. When any of these fails, close shuts the socket and waits for the pending
        /// read; then the loop starts again unless reconect is false. playoffstopon is raised at
        /// entry and playonstopoff at exit, and threadlive covers the whole run.
        /// </summary>
        public void conectar()
        {
            threadlive = true;
            if (playoffstoponEvent != null)
            {
                playoffstoponEvent();
            }
            Application.DoEvents();
            consola("running...");
            while (runing)
            {
                conectared();
                conectarsocket();
                // The non-short-circuit & means IsDeviceCradled runs on every check even when
                // server is already false, so net is always refreshed.
                while (server & IsDeviceCradled() & runing)
                {
                    Application.DoEvents();
                    OpenNETCF.Threading.ThreadEx.Sleep(500);
                }
                // Reached whenever polling stops, so every connection is closed before the next
                // attempt or before the thread exits.
                close();
                if (reconect == false)
                {
                    runing = false;
                }
            }
            consola("Stop");
            if (playonstopoffEvent != null)
            {
                playonstopoffEvent();
            }
            Application.DoEvents();
            threadlive = false;
        }
        /// <summary>
        /// Starts the worker thread unless one is already alive. On the first call tcpThd is null;
        /// the outer catch swallows the exception and startup goes on. Settings are copied from
        /// principal.formulario1.conf, and runing is set before the thread starts because conectar
        /// tests it at once. If copying or starting fails, runing is cleared and "Fail Start" is
        /// logged.
        /// </summary>
        public void start()
        {
            try
            {
                if (tcpThd.IsAlive == true)
                {
                    try
                    {
                        return;
                    }
                    catch (Exception a)
                    {
                    }
                }
            }
            catch (Exception e)
            {
            }
            try
            {
                IPDelHost = principal.formulario1.conf.cn_ip;
                PuertoDelHost = principal.formulario1.conf.cn_port;
                login = principal.formulario1.conf.cn_login;
                pass = principal.formulario1.conf.cn_pass;
                launch = principal.formulario1.conf.cm_launchnet;
                reconect = principal.formulario1.conf.cn_reconnect;
                runing = true;
                consola("Starting...");
                tcpThd = new OpenNETCF.Threading.ThreadEx(new System.Threading.ThreadStart(conectar));
                tcpThd.Start();
            }
            catch (Exception e)
            {
                runing = false;
                consola("Fail Start");
            }
        }
        /// <summary>
        /// When launch is set and the device has no non-loopback address, this issues a web request
        /// to the server's host, which brings up the network; the response is only closed, so the
        /// request is made for its side effect. Failures are only logged: conectar goes on to conectarsocket whatever
        /// happens here. The "network connect OK" message is also logged when the device already
        /// had an address.
        /// </summary>
        public void conectared()
        {
            try
            {
                if (launch)
                {
                    // Lanza la red GPRS
                    consola("launch network");
                    if (!IsDeviceCradled())
                    {
                        WebRequest a = WebRequest.Create("http://" + IPDelHost);
                        // Open a request to the HostName
                        WebResponse Response = a.GetResponse();
                        // Close the response.
                        consola("network connect");
                        if (!((Response == null)))
                        {
                            Response.Close();
                        }
                    }
                    consola("network connect OK");
                }
            }
            catch (Exception e)
            {
                consola("network connect fail");
            }
        }
        /// <summary>
        /// Sends raw text, encoded with the default code page, only after login (iden true);
        /// otherwise the text is silently dropped. The lock on Stm keeps a write from interleaving
        /// with another writer or with the read bookkeeping in onreceive. A failed write or a null
        /// stream sets server to false, and the polling loop in conectar then closes and
        /// reconnects.
        /// </summary>
        public void EnviarDatos(string Datos)
        {
            try
            {
                byte[] myReadBuffer;
                myReadBuffer = System.Text.Encoding.Default.GetBytes(Datos);
                if (Stm.CanWrite & iden == true)
                {
                    lock (Stm)
                    {
                        Stm.Write(myReadBuffer, 0, myReadBuffer.Length);
                        Stm.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                server = false;
            }
        }
        /// <summary>
        /// Like EnviarDatos, but writes without checking iden and sets iden after the write. This
        /// lets a login message sent by the caller enable later sends; a failure also raises
        /// onserverdown.
        /// </summary>
        public void Enviariden(string Datos)
        {
            try
            {
                byte[] myReadBuffer;
                myReadBuffer = System.Text.Encoding.Default.GetBytes(Datos);
                lock (Stm)
                {
                    Stm.Write(myReadBuffer, 0, myReadBuffer.Length);
                    Stm.Flush();
                }
                iden = true;
            }
            catch (Exception e)
            {
                server = false;
                iden = false;
                if (onserverdownEvent != null)
                {
                    onserverdownEvent();
                }
            }
        }
        /// <summary>
        /// Datos is inserted without escaping, so the caller must supply valid XML content: text
        /// such as "a&lt;b" would produce a malformed message on the wire.
        /// </summary>
        public void chat(string Datos)
        {
            try
            {
                EnviarDatos("<R><CHAT>" + textoxml(Datos) + "</CHAT></R>");
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Same envelope rule as chat: Datos goes between &lt;P&gt; tags exactly as given.
        /// </summary>
        public void poi(string Datos)
        {
            try
            {
                EnviarDatos("<R><P>" + Datos + "</P></R>");
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Asks the worker to stop: clearing runing ends the polling loop on its next 500 ms check,
        /// and conectar then closes the socket itself. onserverdown is raised at once, before the
        /// thread has actually stopped. The Join waits at most one second, so the thread may still
        /// be running when this returns; a null tcpThd lands in the catch.
        /// </summary>
        public void cerrar()
        {
            //close socket stream
            try
            {
                runing = false;
                consola("closing...");
                //pasa a disconected
                if (onserverdownEvent != null)
                {
                    onserverdownEvent();
                }

                if (tcpThd.IsAlive)
                {
                    tcpThd.Join(1000);
                }
                consola("Waiting stop");
            }
            catch (Exception e)
            {
                consola("error stop");
            }
        }
        /// <summary>
        /// Hard stop of the worker thread; every exception is swallowed, including the one when no
        /// thread was ever started.
        /// </summary>
        public void abortar()
        {
            try
            {
                if (tcpThd.IsAlive)
                {
                    try
                    {
                        tcpThd.Abort();
                    }
                    catch (Exception a)
                    {
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Closes and clears Stm; later calls that use Stm throw NullReferenceException, which
        /// their own catch blocks handle.
        /// </summary>
        public void closestream()
        {
            //close socket stream
            try
            {
                Stm.Close();
                Stm = null;
            }
            catch (Exception e)
            {
                consola("Stream fail");
                if (onserverdownEvent != null)
                {
                    onserverdownEvent();
                }
            }
        }
        /// <summary>
        /// Closing the TcpClient ends the pending read, and the wait on sincro then holds until
        /// that read's callback has completed. If no read was ever posted, sincro is null, lock
        /// throws, and the catch raises onserverdown.
        /// </summary>
        public void close()
        {
            //close socket
            try
            {
                server = false;
                //deconect
                try
                {
                    tcpclnt.Close();
                    tcpclnt = null;
                }
                catch (Exception e)
                {
                    consola("close fail");
                }
                consola("wait read close...");
                // Waiting here keeps conectar from opening a new connection, and replacing
                // stmbuffer and sincro, while the last callback may still touch them.
                lock (sincro)
                {
                    if (!(sincro.IsCompleted))
                    {
                        sincro.AsyncWaitHandle.WaitOne();
                    }
                }

                consola("Read closed");
            }
            catch (Exception e)
            {
                consola("closeclient fail");
                if (onserverdownEvent != null)
                {
                    onserverdownEvent();
                }
            }
        }
        private void terminada()
        {
            if (onserverdownEvent != null)
            {
                onserverdownEvent();
            }
        }
        /// <summary>
        /// Escapes the five XML special characters for text placed inside elements. &amp; is
        /// replaced first, so the entities added by the later replacements are not escaped again.
        /// Example: "a&amp;&lt;b" becomes "a&amp;amp;&amp;lt;b". null becomes "".
        /// </summary>
        internal static string textoxml(string texto)
        {
            if (texto == null)
            {
                return "";
            }
            return texto.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
        /// <summary>
        /// Sends progress text to info subscribers; does nothing when there are none.
        /// </summary>
        private void consola(string Datos)
        {
            if (infoEvent != null)
            {
                infoEvent(Datos);
            }
        }
        /// <summary>
        /// Appends text to buf and passes the whole buffer to busca, which handles every complete
        /// message in it.
        /// </summary>
        private void llegada(string Datos)
        {
            consola("Receiving data");
            buf = buf + Datos;
            busca(buf);
        }
        /// <summary>
        /// Parses one complete &lt;R&gt;...&lt;/R&gt; message and raises an event for each child
        /// element. LoadXml replaces the document's content, so FirstChild is the &lt;R&gt; root
        /// for a message that starts with &lt;R&gt;. MAP is decoded into a Bitmap for maparecibido.
        /// For CHAT and Error, the first child's markup is passed on. Example:
        /// "&lt;R&gt;&lt;CHAT&gt;hola&lt;/CHAT&gt;&lt;/R&gt;" raises chatRecibidos with "&gt;
        /// hola". Elements with other names are ignored, and a CHAT or Error with no children
        /// throws into the outer catch, which only logs it.
        /// </summary>
        private void lenguaje(string Datos)
        {
            try
            {
                XmlNode nodex;
                string nombrenodo;
                Bitmap imagennodo;
                XmlDocument xmldoc = new XmlDocument();
                try
                {
                    XmlDeclaration declaration = xmldoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                    xmldoc.AppendChild(declaration);
                    // Input that does not end with the closing tag is logged and skipped, not
                    // parsed.
                    if (Datos.EndsWith("</R>"))
                    {
                        consola("Receiving message");
                        xmldoc.LoadXml(Datos);
                    }
                    else
                    {
                        consola("error receiving");
                        return;
                    }
                }
                catch (Exception e)
                {
                    consola("loadxml " + e.ToString() + Datos);
                    return;
                }
                XmlNode raiz = xmldoc.FirstChild;
                foreach (XmlNode nodex_loopVariable in raiz.ChildNodes)
                {
                    nodex = nodex_loopVariable;
                    nombrenodo = nodex.Name;
                    if (nombrenodo == "MAP")
                    {
                        consola("receiving map");
                        imagennodo = XMLNodeToImage(nodex);
                        if (maparecibidoEvent != null)
                        {
                            maparecibidoEvent(imagennodo, datosstream);
                        }
                    }
                    else if (nombrenodo == "CHAT")
                    {
                        consola("receiving chat");
                        if (chatRecibidosEvent != null)
                        {
                            chatRecibidosEvent("> " + nodex.FirstChild.OuterXml);
                        }
                    }
                    else if (nombrenodo == "Error")
                    {
                        consola("receiving error");
                        if (DatosRecibidosEvent != null)
                        {
                            DatosRecibidosEvent(nodex.FirstChild.OuterXml);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                consola("error message" + e.ToString());
            }
        }
        /// <summary>
        /// Recursive form of buscados: it sends the first complete message to lenguaje and recurses
        /// on the rest. The recursion condition tests the field buf, not the remaining Datos, and
        /// the text left over is not returned to the caller.
        /// </summary>
        private void busca(string Datos)
        {
            //busca dentro de la cadena "Datos" un elemento (string) 
            //que comienze con <R> y termine en </R>
            //Si encuentra un elemento, lo pasa a lenguaje
            //y continua buscando hasta que ya no encuentre mas 
            try
            {
                int regreso = Datos.IndexOf("</R>");
                if (regreso >= 0)
                {
                    string elemento = Datos.Substring(0, regreso + 4);
                    lenguaje(elemento);
                    Datos = Datos.Substring(regreso + 4);
                    if (buf != "")
                    {
                        busca(Datos);
                    }
                }
            }
            catch (Exception e)
            {
                Datos = "";
            }
        }
        /// <summary>
        /// Decodes the newly read bytes, appends them to buf, and keeps only the unfinished tail
        /// that buscados returns. For example, with buf "&lt;R&gt;&lt;CH" and new bytes
        /// "AT&gt;x&lt;/CHAT&gt;&lt;/R&gt;", the chat message is dispatched and buf becomes "".
        /// </summary>
        private void handledata(int count)
        {
            buf += System.Text.Encoding.Default.GetString(stmbuffer, 0, count);
            buf = buscados(buf);
        }
        /// <summary>
        /// Read callback, run on a thread-pool thread. EndRead runs under the Stm lock, and any
        /// exception there counts as a zero-byte read. When data arrived, it is processed and a new
        /// read is posted in the finally block, so an exception while parsing never stops
        /// reception. A zero count, meaning the peer closed or the read failed, raises onserverdown
        /// and clears server; conectar then notices and closes. No new read is posted in that case,
        /// so the wait on sincro in close can finish.
        /// </summary>
        private void onreceive(IAsyncResult ar)
        {
            int count = 0;
            try
            {
                lock (Stm)
                {
                    if (Stm.CanRead)
                    {
                        count = Stm.EndRead(ar);
                    }
                    else
                    {
                        // When the stream can no longer be read, the callback returns without
                        // posting another read and without raising any event.
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                count = 0;
            }
            if (count > 0)
            {
                try
                {
                    lock (stmbuffer)
                    {
                        handledata(count);
                    }
                }
                finally
                {
                    try
                    {
                        lock (Stm)
                        {
                            if (Stm.CanRead)
                            {
                                sincro = Stm.BeginRead(stmbuffer, 0, stmbuffer.Length, new AsyncCallback(onreceive), null);
                            }
                            else
                            {
                                // Clearing server here ends the polling loop in conectar, which then
                                // closes the connection and may reconnect.
                                server = false;
                                Array.Clear(stmbuffer, 0, stmbuffer.Length);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        server = false;
                    }
                }
            }
            else
            {
                try
                {
                    if (onserverdownEvent != null)
                    {
                        onserverdownEvent();
                    }
                    server = false;
                    Array.Clear(stmbuffer, 0, stmbuffer.Length);
                    consola("Error receiving");
                }
                catch (Exception e)
                {
                }
            }
        }
    }

    /// <summary>
    /// Shows or hides the Windows CE soft input panel by calling SipShowIM in coredll.dll; the
    /// native return value is ignored.
    /// </summary>
    public class Sip
    {
        [DllImport("coredll.dll")]
        private static extern int SipShowIM(SIPStatus i);
        private enum SIPStatus
        {
            /// <summary>
            /// The values passed straight to SipShowIM: 0 hides the panel, 1 shows it.
            /// </summary>
            SIPF_OFF = 0,
            SIPF_ON = 1
        }
        public Sip()
        {
        }

        public static void Show()
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
            {
                SipShowIM(SIPStatus.SIPF_ON);
            }
        }

        public static void Hide()
        {
            if (Environment.OSVersion.Platform == PlatformID.WinCE)
            {
                SipShowIM(SIPStatus.SIPF_OFF);
            }
        }
    }
    /// <summary>
    /// Signature of calls run through ControlInvoker; all arguments arrive packed in one object
    /// array.
    /// </summary>
    public delegate void MethodCallInvoker(object[] o);
    /// <summary>
    /// Clase de invocador que permite enviar argumentos a un CallInvoker.
    /// </summary>
    public class ControlInvoker
    {
        /// <summary>
        /// Target control; its Invoke runs ControlInvoke on the thread that owns the control.
        /// </summary>
        private System.Windows.Forms.Control control;
        /// <summary>
        /// FIFO queue of pending calls with their arguments; Control.Invoke is given only a plain
        /// EventHandler, so the arguments travel through this queue instead.
        /// </summary>
        private System.Collections.Queue argumentInvokeList;

        /// <summary>
        /// Crear un invocador.
        /// </summary>
        /// <param name="control">Control a enviar la invocación</param>
        public ControlInvoker(System.Windows.Forms.Control control)
        {
            // The queue is created before any Invoke can enqueue into it.
            argumentInvokeList = new System.Collections.Queue();
            this.control = control;
        }

        /// <summary>
        /// Invocar un CallInvoker con estado.
        /// </summary>
        /// <param name="invoker"></param>
        /// <param name="arguments"></param>
        public void Invoke(MethodCallInvoker invoker, params object[] arguments)
        {
            // The call is queued before Control.Invoke, so ControlInvoke, which dequeues the
            // oldest entry, always finds an item.
            lock (argumentInvokeList)
            {
                argumentInvokeList.Enqueue(new MethodCall(invoker, arguments));
            }
            // Control.Invoke blocks the calling thread until ControlInvoke has run on the
            // control's thread.
            control.Invoke(new EventHandler(ControlInvoke));
        }

        /// <summary>
        /// Runs on the control's thread: takes the oldest queued call and runs it with its stored
        /// arguments.
        /// </summary>
        private void ControlInvoke(object sender, EventArgs e)
        {
            MethodCall methodCall;
            lock (argumentInvokeList)
            {
                methodCall = (MethodCall)argumentInvokeList.Dequeue();
            }
            // Any exception from the invoked method is not caught here.
            methodCall.invoker.Invoke(methodCall.arguments);
        }

        /// <summary>
        /// Clase auxiliar que guarda el invocador.
        /// </summary>
        private class MethodCall
        {
            /// <summary>
            /// Delegate and arguments of one queued call, kept together so each call runs with its
            /// own arguments.
            /// </summary>
            public MethodCallInvoker invoker;
            public object[] arguments;

            /// <summary>
            /// Stores the delegate and the argument array given to ControlInvoker.Invoke.
            /// </summary>
            public MethodCall(MethodCallInvoker invoker, object[] arguments)
            {
                this.invoker = invoker;
                this.arguments = arguments;
            }
        }
    }
    /// <summary>
    /// Enumeracion que se retorna cuando se termina de hacer un Testeo.
    /// </summary>
    public enum CradleResult
    {
        /// <summary>
        /// El dispositivo esta en la cuna.
        /// </summary>
        Cradled = 0,
        /// <summary>
        /// El dispositivo no esta en la cuna.
        /// </summary>
        Uncradled = 1,
        /// <summary>
        /// Se presento un error con el Web Request.
        /// </summary>
        WebException = 2,
        /// <summary>
        /// Se presento un error inesperado.
        /// </summary>
        OtherException = 3
    }
}
