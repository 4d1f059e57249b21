namespace WebAuto
{
    /// <summary>
    /// What RunTest hands over to the frmMonitor thread.
    /// </summary>
    public class MonitorParameters
    {
        public int pId;
        public string TestName;
        public bool TraceOnDemand;
        public int WindowsMessage;
    }
}
