namespace CozyMQFramework
{
    //Subclass it and register it with CozyDeviceCallback.AddReqSCBmap or AddRespSCBmap:
    //Client_ReceiveReady copies the frames in and calls OnMsgNotify
    public class CozyServiceCallback : CozyMessageList
    {
        public virtual void OnMsgNotify()
        { }
    }
}
