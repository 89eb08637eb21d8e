/*
 * Pairs a skin folder and its source with a field name and a message.
 */
namespace GardaBex.Skins;

public sealed record FailingSkin(string FolderPath, SkinSource Source, string Field, string Message);
