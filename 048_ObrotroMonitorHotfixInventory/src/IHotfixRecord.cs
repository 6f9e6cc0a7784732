/*
 * One hotfix record: its package GUID, the patched component's name and version, and the hotfix's
 * own name, article, file name, format and version.
 */
using System;

namespace Obrotro.Monitor.HotfixInventory
{
    public interface IHotfixRecord
    {
        Guid HotfixPackageGuid { get; set; }
        string HotfixTargetComponent { get; set; }
        string HotfixTargetComponentVersion { get; set; }
        string HotfixName { get; set; }
        string HotfixArticle { get; set; }
        string HotfixFileName { get; set; }
        string HotfixFileFormat { get; set; }
        string HotfixVersion { get; set; }
    }
}
