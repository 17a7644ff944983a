/*
 * One checked device result as saved to JSON: serial number, online flag and filtered solutions.
 */
using System.Collections.Generic;

namespace SolutionFinder
{
    public class IDFSaveResult
    {
        public string SerialNumber { get; set; }
        public bool IsOnline { get; set; }
        public List<IDFSolution> Solutions { get; set; }
    }
}
