/*
 * Two default-folder options, in order: ChooseFolder, then Unsorted.
 */
namespace SharedSettings
{
    public enum DefaultFolder
    {
        ChooseFolder,
        Unsorted
    }
}
