/*
 * Contract for creating or deleting shortcuts and for removing old ones.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    public interface IShortcutHandler
    {
        void CreateOrDeleteShortcuts();
        void DeleteOldShortcuts();
    }
}
