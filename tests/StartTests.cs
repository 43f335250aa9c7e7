/*
 * Runs the program end to end on a scripted input and checks that the output shows the nearby
 * enemy's initials.
 */
using System.IO;
using Xunit;

public class StartTests : TestBase
{
    [Fact]
    public void TheExampleShowsAnEnemyFoundNearbyByItsInitials()
    {
        var output = new StringWriter();
        Program.Run(new StringReader("enemy Gnome\nnear 1\nwait 1\nshow\n"), output);
        var shown = output.ToString();
        Assert.Contains("Q \"GN\"", shown);
        Assert.DoesNotContain("?", shown);
    }
}
