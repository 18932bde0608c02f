/*
 * A parameterless callback; the document classes assign their FormatLayout method to resizeEvent.
 */
namespace GalriVio
{
	public delegate void ResizeEvent();
}
