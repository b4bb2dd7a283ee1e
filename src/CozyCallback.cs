using System.Security.Cryptography;

namespace CozyMQFramework
{
    public class CozyCallback
    {
        public static void ShowErrorMessage(string strCaption, string strError)
        {
            if (string.IsNullOrEmpty(strError))
                return;
        }

        public virtual void OnOpenApplication()
        { }

        public virtual void OnCloseApplication()
        { }
    }

   
}
