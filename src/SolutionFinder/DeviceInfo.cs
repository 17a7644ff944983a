using IXVEVO.SSF.Common;

namespace SolutionFinder
{
    /// <summary>
    /// Defines the <see cref="DeviceInfo" />
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// Hardware ID
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the ProdInstance
        /// </summary>
        public ProductInstance ProdInstance { get; set; }
    }
}
