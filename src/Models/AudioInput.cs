/*
 * Holds an audio input's identifier, display name and Bluetooth flag.
 */
namespace PishuVsluh.Models;
public sealed class AudioInput { public string Id { get; init; } = ""; public string Name { get; init; } = ""; public bool IsBluetooth { get; init; } }
