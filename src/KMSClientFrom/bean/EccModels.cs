namespace WindowsFormsApplication1.bean
{
    /// <summary>
    /// One transaction record. Every field is a string, so amounts, dates and card numbers keep the
    /// exact text received and are never parsed.
    /// </summary>
    public class EccModels
    {
        public string opdNo { set; get; }
        public string kioskNo { set; get; }
        public string opId { set; get; }
        public string payKd { set; get; }
        public string transItem { set; get; }
        public string transAmount { set; get; }
        public string remains { set; get; }
        public string deviceId { set; get; }
        public string locationId { set; get; }
        public string transBatchNo { set; get; }
        public string transSerialNo { set; get; }
        public string transDate { set; get; }
        public string transTime { set; get; }
        public string cardType { set; get; }
        public string purseId { set; get; }
        public string cardId { set; get; }
        public string tsqn { set; get; }
        public string chartNo { set; get; }
    }
}
