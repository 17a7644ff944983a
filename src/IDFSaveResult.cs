using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SolutionFinder
{
    public class IDFSaveResult
    {
        public string SerialNumber { get; set; }
        public bool IsOnline { get; set; }
        public List<IDFSolution> Solutions { get; set; }
    }
}
