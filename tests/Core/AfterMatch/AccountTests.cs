using Jaldeno.Core.Models;
using Xunit;

namespace Jaldeno.Tests.Core;

public class AccountTests
{
    [Fact]
    public void Username_Validate_GivesTheFrenchMessageOfTheCode()
    {
        Assert.Equal((true, (string)null), UsernameValidator.Validate("Kyria_77"));
        Assert.Equal((false, "Ce pseudo est réservé."), UsernameValidator.Validate("Jaldeno"));
        Assert.Equal((false, "Le pseudo doit contenir au moins 3 caractères."), UsernameValidator.Validate("ab"));
    }

    [Theory]
    [InlineData(null, UsernameError.Required)]
    [InlineData("", UsernameError.Required)]
    [InlineData("ab", UsernameError.TooShort)]
    [InlineData("abcdefghijklmnop", UsernameError.TooLong)]
    [InlineData("abcdefghijklmno", UsernameError.None)]
    [InlineData("abc", UsernameError.None)]
    [InlineData("_abc", UsernameError.InvalidCharacters)]
    [InlineData("abc-", UsernameError.InvalidCharacters)]
    [InlineData("ab c", UsernameError.InvalidCharacters)]
    [InlineData("Zoé42", UsernameError.InvalidCharacters)]
    [InlineData("a-b_c", UsernameError.None)]
    [InlineData("Player1", UsernameError.Reserved)]        // reserved name
    [InlineData("xxJALDENOxx", UsernameError.Reserved)]    // reserved substring
    [InlineData("superadmin", UsernameError.Reserved)]     // letter run ending with a reserved word
    [InlineData("Staff_42", UsernameError.Reserved)]       // letter run starting with one
    [InlineData("x9moderateur", UsernameError.Reserved)]   // runs are split by digits
    [InlineData("badminton", UsernameError.None)]          // reserved word inside a run only
    public void Username_ValidateCode(string name, UsernameError expected) =>
        Assert.Equal(expected, UsernameValidator.ValidateCode(name));

    [Fact]
    public void Username_FrenchMessages_RoundTripEveryCode()
    {
        foreach (var code in Enum.GetValues<UsernameError>())
        {
            var message = UsernameValidator.FrenchMessage(code);
            Assert.Equal(code == UsernameError.None, message == null);
            Assert.Equal(code, UsernameValidator.ParseFrenchMessage(message));
            Assert.Equal(code, UsernameValidator.ParseFrenchMessage("  " + message + " "));
        }
        Assert.Equal("Ce pseudo est déjà pris.", UsernameValidator.FrenchMessage(UsernameError.Taken));
        Assert.Equal(UsernameError.None, UsernameValidator.ParseFrenchMessage("Pseudo inconnu."));
    }

    [Fact]
    public void Cosmetics_Defaults()
    {
        Assert.True(CosmeticDefaults.IsDefaultSkin(null));              // old clients send no skin
        Assert.True(CosmeticDefaults.IsDefaultSkin("roiApprenti"));
        Assert.True(CosmeticDefaults.IsDefaultSkin("kyria_classic"));
        Assert.False(CosmeticDefaults.IsDefaultSkin("goldenKyria"));
        Assert.True(CosmeticDefaults.IsDefaultEmote(CosmeticDefaults.DefaultArrivalEmote));
        Assert.All(CosmeticDefaults.DefaultEmoteWheel, e => Assert.True(CosmeticDefaults.IsDefaultEmote(e)));
        Assert.False(CosmeticDefaults.IsDefaultEmote(null));            // no emote is not the free one
        Assert.False(CosmeticDefaults.IsDefaultEmote("1"));
        Assert.True(CosmeticDefaults.IsDefaultViewo("") && CosmeticDefaults.IsDefaultViewo("classic"));
        Assert.False(CosmeticDefaults.IsDefaultViewo("neon"));
        Assert.True(CosmeticDefaults.IsDefaultBoat(null) && CosmeticDefaults.IsDefaultBoat("radeau"));
        Assert.False(CosmeticDefaults.IsDefaultBoat("galion"));
    }
}
