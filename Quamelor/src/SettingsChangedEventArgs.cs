/*
 * Declares a void callback type whose handlers receive one boolean argument, usersFile.
 */
namespace Quamelor {
	public delegate void SettingsChangedEventHandler(bool usersFile);
}
