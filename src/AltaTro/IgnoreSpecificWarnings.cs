/*
 * A Revit failures preprocessor that deletes four warning types from each failure batch:
 * inaccurate lines, inaccurate sketch lines, inaccurate curve-based families and toposolid slopes
 * over the threshold. Every other message is left in place, and the transaction always continues.
 */
using Autodesk.Revit.DB;

namespace AltaTro
{
    public class IgnoreSpecificWarnings : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            var messages = fa.GetFailureMessages();

            foreach (var msg in messages)
            {
                var failureId = msg.GetFailureDefinitionId();
                if (failureId == BuiltInFailures.InaccurateFailures.InaccurateLine ||
                    failureId == BuiltInFailures.InaccurateFailures.InaccurateSketchLine ||
                    failureId == BuiltInFailures.SiteFailures.ToposolidSlopeExceedsThreshold ||
                    failureId == BuiltInFailures.InaccurateFailures.InaccurateCurveBasedFamily) 
                {
                    fa.DeleteWarning(msg);
                }
            }

            return FailureProcessingResult.Continue;
        }
    }
}
