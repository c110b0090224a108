namespace WindowsFormsApplication1.bean
{
    /// <summary>
    /// Alert data for one kiosk. All values, including the times, are held as strings.
    /// </summary>
    class AlertModels
    {
        public string kioskType { set; get; }
        public string kioskID { set; get; }
        public string record_time { set; get; }
        public string kioskName { set; get; }
        public string lineToken { set; get; }      
        public string start_time { set; get; }
        public string end_time { set; get; }
    }
}
