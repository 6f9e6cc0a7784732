namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Data.Services.Common;
    using Obrotro.Monitor.Model.V1;

    /// <summary>
    /// Desktop Group Data Transfer object
    /// </summary>
    [DataServiceKey("Id")]
    public class DesktopGroupDataTransfer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DesktopGroupDataTransfer"/> class.
        /// </summary>
        public DesktopGroupDataTransfer()
        {
            // Guid.Empty until assigned; used as the data service key.
            this.Id = default(Guid);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DesktopGroupDataTransfer"/> class.
        /// </summary>
        /// <param name="desktopGroup">The desktop group.</param>
        public DesktopGroupDataTransfer(DesktopGroup desktopGroup)
        {
            // Copies only the id and name, so the data service does not carry the group's other
            // fields or navigation properties. A null group throws.
            this.Id = desktopGroup.Id;
            this.Name = desktopGroup.Name;
        }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public Guid Id { get; set; }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
    }
}
