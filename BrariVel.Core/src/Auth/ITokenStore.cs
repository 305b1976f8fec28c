namespace BrariVel.Core.Auth;

/// <summary>Where the helper token and the linked account's email are kept between runs.</summary>
public interface ITokenStore
{
    /// <summary>Null when no token is stored, which means signed out.</summary>
    string? Load();
    string? LoadEmail();
    void Save(string token, string? email);
    void Clear();
}
