/*
 * Application callback base whose open and close hooks do nothing until overridden;
 * ShowErrorMessage logs caption and error joined by a colon.
 */
using System.Security.Cryptography;

namespace CozyMQFramework
{
    public class CozyCallback
    {
        public static void ShowErrorMessage(string strCaption, string strError)
        {
            // Null or empty error text logs nothing.
            if (string.IsNullOrEmpty(strError))
                return;

            CozyMQ.Core.FileLogger.LogErrorSource(strCaption + " : " + strError);
        }

        public virtual void OnOpenApplication()
        { }

        public virtual void OnCloseApplication()
        { }
    }

   
}
