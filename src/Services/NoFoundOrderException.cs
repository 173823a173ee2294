/*
 * Defines an exception for a missing order, with the three standard constructors that pass message
 * and inner exception to Exception.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Services
{
    public class NoFoundOrderException : Exception
    {
        public NoFoundOrderException()
        {
        }

        public NoFoundOrderException(string message)
            : base(message)
        {
        }

        public NoFoundOrderException(string message, Exception err) : base(message, err)
        {
        }
    }
}
