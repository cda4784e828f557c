/*
 * Checks that Secret.Protect hides its input and Unprotect restores it, and that Unprotect gives
 * null instead of throwing for null, non-base64 or unrecognised base64 input.
 */
using RssCafe.Core;
using Xunit;

namespace RssCafe.Tests;

public class SecretTests
{
    [Fact]
    public void Protect_HidesTextAndUnprotectRestoresIt()
    {
        var stored = Secret.Protect("geheim wachtwoord");

        Assert.DoesNotContain("geheim", stored);
        Assert.Equal("geheim wachtwoord", Secret.Unprotect(stored));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("geen base64!")]
    [InlineData("AAECAwQFBgcICQoLDA0ODw==")]
    public void Unprotect_GivesNullForWhatItCannotRead(string? stored) => Assert.Null(Secret.Unprotect(stored));
}
