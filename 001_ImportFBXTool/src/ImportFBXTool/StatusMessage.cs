namespace ImportFBXTool
{
    // One JSON status line that the no-UI conversion writes to standard error.
    class StatusMessage
    {
        public double Progress { get; set; }
        public string Context { get; set; }
        public int Type { get; set; }
        public string Message { get; set; }
        public string[] Params { get; set; }
    }
}
