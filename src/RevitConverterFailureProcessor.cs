using Autodesk.Revit.DB;

namespace RevitConverter
{
    /// <summary>
    /// Answers the failures posted while a model opens, as nobody is there to answer them:
    /// warnings are deleted when asked to, errors are resolved where Revit offers a resolution.
    /// </summary>
    internal class RevitConverterFailureProcessor : IFailuresProcessor
    {
        private readonly bool _deleteWarnings;

        public RevitConverterFailureProcessor(bool deleteWarnings)
        {
            _deleteWarnings = deleteWarnings;
        }

        public FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor)
        {
            bool resolved = false;
            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                Util.Log($"Revit {failure.GetSeverity()}: {failure.GetDescriptionText()}");
                if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    if (_deleteWarnings)
                    {
                        failuresAccessor.DeleteWarning(failure);
                    }
                }
                else if (failure.HasResolutions())
                {
                    failuresAccessor.ResolveFailure(failure);
                    resolved = true;
                }
            }
            return resolved ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }
    }
}
