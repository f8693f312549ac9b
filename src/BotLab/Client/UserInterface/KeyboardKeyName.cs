/*
 * Names of keyboard keys, valued with their Windows virtual-key codes, so a key converts to and
 * from the code that the Windows API and the GUI's pause key list use.
 */
namespace UserInterface;

/// <summary>
/// Windows virtual-key codes; any other code passes through the same int-backed type unnamed.
/// </summary>
public enum KeyboardKeyName : int
{
    CTRL = 0x11,
}
