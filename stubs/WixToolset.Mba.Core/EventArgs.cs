// Stand-in for WixToolset.Mba.Core (the WiX v4 bootstrapper API, not served here): the arguments of
// the engine's events, with the members TradeApp.Setup.BA reads or sets.
namespace WixToolset.Mba.Core
{
    public class DetectBeginEventArgs : EventArgs
    {
    }

    public class DetectRelatedMsiPackageEventArgs : EventArgs
    {
        public DetectRelatedMsiPackageEventArgs(RelatedOperation operation) => Operation = operation;

        public RelatedOperation Operation { get; }
    }

    public class DetectPackageCompleteEventArgs : EventArgs
    {
        public DetectPackageCompleteEventArgs(string packageId, PackageState state, bool cached)
        {
            PackageId = packageId;
            State = state;
            Cached = cached;
        }

        public string PackageId { get; }

        public PackageState State { get; }

        public bool Cached { get; }
    }

    public class DetectCompleteEventArgs : EventArgs
    {
        public DetectCompleteEventArgs(int status) => Status = status;

        public int Status { get; }
    }

    public class PlanCompleteEventArgs : EventArgs
    {
        public PlanCompleteEventArgs(int status) => Status = status;

        public int Status { get; }
    }

    public class ApplyBeginEventArgs : EventArgs
    {
    }

    public class ExecutePackageBeginEventArgs : EventArgs
    {
        public ExecutePackageBeginEventArgs(string packageId) => PackageId = packageId;

        public string PackageId { get; }

        public bool Cancel { get; set; }
    }

    public class ExecuteMsiMessageEventArgs : EventArgs
    {
        public ExecuteMsiMessageEventArgs(string packageId) => PackageId = packageId;

        public string PackageId { get; }

        public Result Result { get; set; }
    }

    public class ExecuteProgressEventArgs : EventArgs
    {
        public ExecuteProgressEventArgs(int overallPercentage) => OverallPercentage = overallPercentage;

        public int OverallPercentage { get; }

        public bool Cancel { get; set; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int overallPercentage) => OverallPercentage = overallPercentage;

        public int OverallPercentage { get; }

        public bool Cancel { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string errorMessage) => ErrorMessage = errorMessage;

        public string ErrorMessage { get; }
    }

    public class ApplyCompleteEventArgs : EventArgs
    {
        public ApplyCompleteEventArgs(int status) => Status = status;

        public int Status { get; }
    }
}
