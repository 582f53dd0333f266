/*
 * Enumerates three load outcomes: normal, newly created, or corrupt.
 */
namespace Brarovo.Framework.Xml {
    public enum LoadState {
        Normal = 0,
        IsNew = 1,
        Corrupt = 2
    }
}
