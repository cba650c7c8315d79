/*
 * Declares a flasher that checks a pipeline's device against an expected version, flashes it, and
 * reports progress.
 */
using RALVEREL.DataStructs;
using System;

namespace RALVEREL.Flasher
{
    public interface IFlasher
    {
        bool isFlashingRequired(IOPipeline IOPipeline, VersionSoftware version_expect);

        event EventHandler<ProgressEvent> ProgressUpdate;

        ResultUser Flash(IOPipeline IOPipeline, VersionSoftware version_expect);
    }
}
