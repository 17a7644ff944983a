namespace IXVEVO.SSF.Common
{
    /// <summary>
    /// Defines the <see cref="ProductInstance" />: the product-instance URI of a device
    /// </summary>
    public class ProductInstance
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProductInstance"/> class
        /// </summary>
        /// <param name="instance">The URI string, e.g. http://ip?productline=...&amp;serialnumber=...</param>
        public ProductInstance(string instance)
        {
            // The string is stored as given and not checked. IdfChecker later takes the device
            // address from the part before '?'.
            Instance = instance;
        }

        /// <summary>
        /// Gets the product-instance URI string
        /// </summary>
        public string Instance { get; private set; }
    }
}
