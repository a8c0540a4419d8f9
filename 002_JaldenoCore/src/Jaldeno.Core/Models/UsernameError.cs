namespace Jaldeno.Core.Models
{
    /// <summary>
    /// Result code of <see cref="UsernameValidator.ValidateCode"/>.
    /// </summary>
    public enum UsernameError
    {
        None,
        Required,
        TooShort,
        TooLong,
        InvalidCharacters,
        Reserved,
        Taken
    }
}
