/*
 * Lists languages; DEFAULT is zero, so unset values read as DEFAULT.
 */
namespace misc
{
	public enum Language
	{
		DEFAULT,
		ENGLISH,
		KOREAN
	}
}
