/*
 * Holds the parsed command-line values; IsValid rejects a pid of 0 or below, or an empty source or
 * target path.
 */
namespace TelviRo
{
    internal class UpdateArguments
    {
        public int ProcessId { get; set; }
        public string SourceFile { get; set; }
        public string TargetFile { get; set; }

        public bool IsValid
        {
            get
            {
                return ProcessId > 0 &&
                       !string.IsNullOrEmpty(SourceFile) &&
                       !string.IsNullOrEmpty(TargetFile);
            }
        }
    }
}
