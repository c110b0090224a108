namespace WindowsFormsApplication1.com
{
    /// <summary>
    /// One download job as returned by the job server. FileName is a '/'-separated path of four
    /// parts.
    /// </summary>
    public class JobClass
    {
        public string JobID { get; set; }
        public string JobDetailID { get; set; }
        public string FileName { get; set; }
    }
}
