namespace DravaZo
{
    /// <summary>
    /// Segment names recognized in messages.
    /// </summary>
    public enum SegmentsEnum
    {
        /// <summary>
        /// Message header
        /// </summary>
        MSH,

        /// <summary>
        /// Patient
        /// </summary>
        PID,

        /// <summary>
        /// Acknowledgement
        /// </summary>
        MSA
    }
}
