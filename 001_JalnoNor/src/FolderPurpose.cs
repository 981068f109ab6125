/// <summary>
/// What a file dialog is opened for; FolderRouter keeps one start folder per purpose. The numeric
/// value is the key of the remembered folder, so new members go at the end.
/// </summary>
public enum FolderPurpose
{
    ImportModel,
    ImportTexture,
    ExportModel,
    ExportTexture,
    Project
}
