/*
 * Declares an authenticator factory signature and a callback signature that takes one message
 * string.
 */
namespace Oblatra.Nntp
{
	public delegate NntpAuthenticator NntpCreateAuthenticatorDelegate();
	public delegate void NntpWriteMessageEventHandler(string message);
}
