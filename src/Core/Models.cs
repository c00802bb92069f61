/*
 * Shared enumerations for item kinds, check kinds, and item and catalog states; payload outcomes
 * live beside Payload.
 * No values are assigned, so each member's number is its position counted from zero, and
 * reordering them changes any stored number.
 */
namespace DllFix.Core
{
    public enum ItemKind { SystemDll, Installer, Archive, Redist }

    public enum CheckKind { FileExists, RegistryDisplayName, Both, MatchPattern, Unknown }

    public enum ItemState { Unknown, Absent, Present, Downloading, Installing, Done, Failed }

    public enum CatalogTrustState { Unknown, Trusted, ReadOnly, Offline }
}
