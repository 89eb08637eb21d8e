using System.Text;
using GardaBex.UI.Internal;

namespace GardaBex.Tests.UI;

/// <summary>The model and usage probes scan claude's screen output as plain text.</summary>
public sealed class ProbeAnsiHelpersTests
{
    [Theory]
    [InlineData("\u001b[1mOpus\u001b[0m 4", "Opus 4")]
    [InlineData("Sonnet\u001b[3Cdefault", "Sonnet   default")]
    [InlineData("a\u001b[Cb", "a b")]
    [InlineData("\u001b]0;claude\u0007\u001b[?25lready", "ready")]
    [InlineData("\u001b=effort: hög", "effort: hög")]
    public void Probe_output_is_decoded_as_UTF8_with_escapes_removed_and_cursor_moves_as_spaces(string screen, string text)
    {
        Assert.Equal(text, ProbeAnsiHelpers.DecodeBytes(Encoding.UTF8.GetBytes(screen)));
    }
}
