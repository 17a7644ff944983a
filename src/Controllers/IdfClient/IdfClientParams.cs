using IXVEVO.SSF.Common;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// What to ask the IDF service for
    /// </summary>
    public class IdfClientParams
    {
        /// <summary>
        /// Gets or sets the services, e.g. SFS, OCV, CQS
        /// </summary>
        public string[] Services { get; set; }

        /// <summary>
        /// Gets or sets the product instances to check
        /// </summary>
        public ProductInstance[] ProductInstances { get; set; }
    }
}
