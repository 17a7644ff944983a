using System.Collections.Generic;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// The result of one product instance
    /// </summary>
    public class IdfCheckedResult
    {
        /// <summary>
        /// Gets or sets the product instance with its isonline state appended
        /// </summary>
        public string ProductInstance { get; set; }

        /// <summary>
        /// Gets or sets the solutions, null when the service can't be reached
        /// </summary>
        public List<SfsResult> SfsResult { get; set; }
    }
}
