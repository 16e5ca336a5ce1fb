// Stands in for the PCSC package: the error thrown when a PC/SC function fails.
namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(string message) : base(message)
        {
        }
    }
}
