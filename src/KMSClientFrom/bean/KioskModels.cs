namespace WindowsFormsApplication1.bean
{
    /// <summary>
    /// Kiosk identity fields, all strings, with the same names as in AlertModels.
    /// </summary>
    class KioskModels
    {
        public string kioskType { set; get; }
        public string kioskID { set; get; }
        public string kioskName { set; get; }
        public string lineToken { set; get; }
    }
}
