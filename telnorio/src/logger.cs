/*
 * Keeps an optional append-only text log and reports each action as a short message through the
 * infolog event. inicio opens a writer on the file named by principal.formulario1.conf.cl_file and
 * sets run. graba writes one line only while run is set, parada closes the writer and clears run,
 * and borra stops and then deletes the file. onlogup is raised when logging starts; onlogdown is
 * raised when it stops, fails to start, or the file is erased.
 */
namespace telnorio
{
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;

    public class logger
    {
        public delegate void infologEventHandler(string datos);

        private infologEventHandler infologEvent;

        /// <summary>
        /// The add and remove accessors are synchronized, so handlers may be attached from other
        /// threads; consola raises the event outside that lock.
        /// </summary>
        public event infologEventHandler infolog
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.infologEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.infologEvent -= value;
            }
        }

        public delegate void onlogdownEventHandler();

        private onlogdownEventHandler onlogdownEvent;

        public event onlogdownEventHandler onlogdown
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.onlogdownEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.onlogdownEvent -= value;
            }
        }

        public delegate void onlogupEventHandler();

        private onlogupEventHandler onlogupEvent;

        public event onlogupEventHandler onlogup
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.onlogupEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.onlogupEvent -= value;
            }
        }

        /// <summary>
        /// A relative name until inicio or parada replaces it with the configured file name.
        /// </summary>
        private string fichero;
        private StreamWriter fl;
        /// <summary>
        /// Counts lines since this logger was created; stopping or erasing never resets it.
        /// </summary>
        private int numero;
        /// <summary>
        /// True only between a successful inicio and the next parada or borra; graba writes nothing
        /// while it is false.
        /// </summary>
        private bool run;

        public logger()
        {
            this.fichero = "logger.txt";
            this.run = false;
            this.numero = 0;
        }

        /// <summary>
        /// Stops first so the open writer is closed before the file is deleted. If logging was
        /// running, onlogdown fires twice, once in parada and once here.
        /// </summary>
        public void borra()
        {
            this.consola("erasing...");
            this.parada();
            try
            {
                if (File.Exists(this.fichero))
                {
                    File.Delete(this.fichero);
                }
                this.run = false;
                if (this.onlogdownEvent != null)
                {
                    this.onlogdownEvent.Invoke();
                }
                this.consola("erased log");
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception ex = exception1;
                this.consola("fail erase log");
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Raises infolog with the text; with no handler attached, the message is dropped.
        /// </summary>
        public void consola(string Datos)
        {
            if (this.infologEvent != null)
            {
                this.infologEvent.Invoke(Datos);
            }
        }

        public void graba(string cadena)
        {
            try
            {
                if (this.run)
                {
                    // The counter rises before the write, so a line whose write fails is still
                    // counted.
                    this.numero+=1;
                    this.consola("writing log: " + this.numero.ToString() + " lines");
                    this.fl.WriteLine(cadena);
                    // Flushing after every line puts each entry on disk at once, so the file keeps
                    // its lines even if the program ends without parada.
                    this.fl.Flush();
                }
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception ex = exception1;
                this.consola("error writing log");
                ProjectData.ClearProjectError();
            }
        }

        public void inicio()
        {
            this.consola("starting...");
            // The file name is re-read on every start, so a changed setting takes effect at the
            // next inicio.
            this.nombrefichero = telnorio.principal.formulario1.conf.cl_file;
            try
            {
                // A second inicio while running opens nothing new and reports "start ok", so the
                // same writer stays in use.
                if (!this.run)
                {
                    // Appending keeps earlier entries; CreateText starts a new file only when none
                    // exists yet.
                    if (File.Exists(this.nombrefichero))
                    {
                        this.fl = File.AppendText(this.nombrefichero);
                    }
                    else
                    {
                        this.fl = File.CreateText(this.nombrefichero);
                    }
                    this.run = true;
                    if (this.onlogupEvent != null)
                    {
                        this.onlogupEvent.Invoke();
                    }
                    this.consola("start");
                }
                else
                {
                    this.consola("start ok");
                }
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception ex = exception1;
                // A failure to open raises onlogdown so listeners treat logging as off; run stays
                // false.
                if (this.onlogdownEvent != null)
                {
                    this.onlogdownEvent.Invoke();
                }
                this.consola("fail start log");
                ProjectData.ClearProjectError();
            }
        }

        public void parada()
        {
            this.consola("stoping...");
            this.nombrefichero = telnorio.principal.formulario1.conf.cl_file;
            try
            {
                if (this.run)
                {
                    // The open writer is closed whether or not a file exists under the current
                    // name; run is cleared either way.
                    if (this.fl != null)
                    {
                        this.fl.Close();
                    }
                    this.run = false;
                    if (this.onlogdownEvent != null)
                    {
                        this.onlogdownEvent.Invoke();
                    }
                    this.consola("stop");
                }
                else
                {
                    this.consola("stop ok");
                }
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception ex = exception1;
                this.consola("fail stop log");
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Holds the log path; inicio and parada overwrite it from the configuration, so a value
        /// set here is replaced at the next start or stop.
        /// </summary>
        public string nombrefichero
        {
            get {
                string fichero = this.fichero;
                return fichero;
            }

            set {
                this.fichero = value;
            }
        }
    }
}
