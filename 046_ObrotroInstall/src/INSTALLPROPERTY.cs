/*
 * Declares an enum that gives each installer property name a fixed integer, running from 0 to 37
 * with no gaps or duplicates.
 */
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Resources;

namespace Obrotro.Install
{
    /// <summary>
    /// Each value is written out explicitly, so moving a member keeps its number, while editing a
    /// number changes which name a stored or passed integer maps to.
    /// </summary>
    public enum INSTALLPROPERTY
    {
        PACKAGENAME = 0,
        TRANSFORMS = 1,
        LANGUAGE = 2,
        PRODUCTNAME = 3,
        ASSIGNMENTTYPE = 4,
        INSTANCETYPE = 5,
        AUTHORIZED_LUA_APP = 6,
        PACKAGECODE = 7,
        VERSION = 8,
        PRODUCTICON = 9,
        INSTALLEDPRODUCTNAME = 10,
        VERSIONSTRING = 11,
        HELPLINK = 12,
        HELPTELEPHONE = 13,
        INSTALLLOCATION = 14,
        INSTALLSOURCE = 15,
        INSTALLDATE = 16,
        PUBLISHER = 17,
        LOCALPACKAGE = 18,
        URLINFOABOUT = 19,
        URLUPDATEINFO = 20,
        VERSIONMINOR = 21,
        VERSIONMAJOR = 22,
        /* New property names added for Windows Installer 2.0 */
        PRODUCTID = 23,
        /// <summary>
        /// Numbering carries on across the grouping comments without restarting.
        /// </summary>
        REGCOMPANY = 24,
        REGOWNER = 25,
        INSTALLEDLANGUAGE = 26,
        UNINSTALLABLE = 27,
        PRODUCTSTATE = 28,
        PATCHSTATE = 29,
        PATCHTYPE = 30,
        /* New property names added for Windows Installer 4.0 */
        LUAENABLED = 31,
        DISPLAYNAME = 32,
        MOREINFOURL = 33,
        LASTUSEDSOURCE = 34,
        LASTUSEDTYPE = 35,
        MEDIAPACKAGEPATH = 36,
        /// <summary>
        /// DISKPROMPT holds the highest value, 37.
        /// </summary>
        DISKPROMPT = 37
    }
}
