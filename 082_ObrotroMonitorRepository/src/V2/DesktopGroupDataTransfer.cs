/*
 * Carries a desktop group's Id, Name and user count for a data service, keyed by Id.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("Id")]
    public class DesktopGroupDataTransfer
    {
        public DesktopGroupDataTransfer()
        {

        }

        /// <summary>
        /// Copies only Id and Name from the model group. UserCount stays 0 until a caller sets it.
        /// </summary>
        public DesktopGroupDataTransfer(Obrotro.Monitor.Model.DesktopGroup desktopGroup)
        {
            this.Id = desktopGroup.Id;
            this.Name = desktopGroup.Name;
        }

        public Guid Id
        {
            set;
            get;
        }

        public string Name
        {
            set;
            get;
        }
    

        public int UserCount { get; set; }
    }
}
