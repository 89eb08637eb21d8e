/*
 * Declares three toast calls, one each for success, error and informational messages, each taking
 * a title and body.
 */
namespace GardaBex.Core;

/// <summary>Shows in-app toast messages.</summary>
public interface IToastService
{
    void ShowSuccess(string title, string body);
    void ShowError(string title, string body);
    void ShowInformational(string title, string body);
}
