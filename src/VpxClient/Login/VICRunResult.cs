/*
 * Result of a client run, marked serializable so it crosses back to the launcher domain by value.
 * The factories cover three cases: an exit code alone, an exception with exit code 1, or exit code
 * 0 with a read-only list of linked VC URLs.
 */
using System;
using System.Collections.Generic;

namespace VpxClient.Login
{
    [Serializable]
    public class VICRunResult
    {
        public readonly int ExitCode;
        public readonly Exception Error;
        public readonly IList<string> LinkedVcUrlList;

        private VICRunResult(int exitCode, Exception error, IList<string> vcList)
        {
            ExitCode = exitCode;
            Error = error;
            LinkedVcUrlList = vcList;
        }

        public static VICRunResult FromExitCode(int exitCode)
        {
            return new VICRunResult(exitCode, null, null);
        }

        public static VICRunResult FromException(Exception e)
        {
            return new VICRunResult(1, e, null);
        }

        public static VICRunResult FromLinkedVCList(List<string> list)
        {
            return new VICRunResult(0, null, list.AsReadOnly());
        }
    }
}
