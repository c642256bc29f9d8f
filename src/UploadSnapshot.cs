namespace FeishuBatchAttachmentUploader
{
    /// <summary>
    /// What one read of the sheet page shows about an upload: the page text, an overwrite prompt,
    /// a failure, how often the file name appears and the progress bar.
    /// </summary>
    internal sealed class UploadSnapshot
    {
        public string Text;
        public bool OverwritePrompt;
        public bool Failure;
        public int FileNameCount;
        public int Percent;
        public bool HasProgressBar;
        public bool UserConfirmedComplete;
    }
}
