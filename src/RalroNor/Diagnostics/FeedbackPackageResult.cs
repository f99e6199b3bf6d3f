/*
 * Carries the outcome of one feedback-package run: success flag, output paths, summary text and
 * error message.
 */
namespace RalroNor.Diagnostics
{
    public sealed class FeedbackPackageResult
    {
        public bool Success;
        public string ZipPath;
        public string StagingPath;
        public string SummaryText;
        public string ErrorMessage;
    }
}
