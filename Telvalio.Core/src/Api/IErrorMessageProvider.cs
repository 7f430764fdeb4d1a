namespace Telvalio.Core.Api;

/// <summary>
/// User-facing texts for client-side failures; the app supplies them in the UI language.
/// </summary>
public interface IErrorMessageProvider
{
    string NetworkTimeout();

    string NetworkError();

    string ForHttpStatus(int status);

    string InvalidResponse();

    string Unauthenticated();
}
