/*
 * Five settings sections; General, being first, is the enum's default value, zero.
 */
namespace ObreZa.Settings;

public enum SettingsSection { General, Translate, OpenAI, Privacy, About }
