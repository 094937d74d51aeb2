/*
 * Turns plain secret bytes into a protected blob and back.
 */
namespace Xilium.CefGlue.Common.Shared.Helpers;

public interface ISecretProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] blob);
}
