/*
 * Describes one audio output device: id, friendly name, default flag.
 */
namespace GardaBex.Core.Notifications;

public sealed record AudioOutputDeviceOption(string Id, string FriendlyName, bool IsDefault);
