/*
 * Checks that a master publishes its finds and timers in the room property ET_state and that a
 * client applies such a string. Tests drive scripts through Start and Run, then inspect Shown or
 * what PhotonNetwork sent.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class SharingTests : TestBase
{
    /// <summary>
    /// Reads the master's published state string; the tests compare it as plain text.
    /// </summary>
    static string State => (string)PhotonNetwork.CurrentRoom.CustomProperties["ET_state"];

    [Fact]
    public void TheMasterPublishesWhatIsFoundAndAClientShowsIt()
    {
        Start("multiplayer master", "enemy Gnome", "enemy Bella 2", "near 1", "wait 0.2", "despawn 2 60", "event 1002", "wait 0.2");
        Assert.Matches(@"^0\.05\d*;0\.25\d*\|1001,3,0\.0,0\.0\|1002,1,60\.0,60\.0$", State);
        Assert.Equal(new[] { "GN", "BE" }, Texts(Shown(), "Q"));
        var published = State;

        Host.Reset();
        Start("multiplayer client", "enemy Gnome", "enemy Bella 2", "wait 1");
        // The client waited 1 second, then 5.1 more: the 60 timer shows 0:55 and the clock 00:06.
        Run("state " + published, "wait 5.1");
        var shown = Shown();
        Assert.Equal(new[] { "GN", "BE" }, Texts(shown, "Q"));
        Assert.Equal(new[] { "0:55" }, Texts(shown, "Timer"));
        Assert.Contains("Time \"00:06\"", shown);
    }

    [Fact]
    public void TheStateIsSentAtOnceOnAChangeElseEveryThreeSeconds()
    {
        Start("multiplayer master", "enemy Gnome", "wait 0.2");
        var first = State;
        Run("wait 2.5");
        Assert.Equal(first, State);
        Run("near 1", "wait 0.2");
        Assert.Contains("|1001,3,", State);
        var changed = State;
        Run("wait 2.5");
        Assert.Equal(changed, State);
        // The 2.5 plus 0.6 seconds since the change pass three seconds, so a resend alters the
        // string.
        Run("wait 0.6");
        Assert.NotEqual(changed, State);
    }

    [Fact]
    public void AClientReadsAGoodStateKeepsItsOwnOnABrokenOneAndReportsItsFindOnce()
    {
        Start("multiplayer client", "enemy Gnome", "enemy Bella 2", "wait 10", "state 2;9|1001,1,30.0,60.0|1002,2,0.0,0.0", "wait 0.2");
        var shown = Shown();
        Assert.Equal(new[] { "GN", "?" }, Texts(shown, "Q"));
        Assert.Equal(new[] { "0:29" }, Texts(shown, "Timer"));
        Assert.Contains("Time \"00:08\"", shown);

        // A truncated state must not replace what is shown.
        Run("state 2;9|1001,oops", "near 2", "wait 1");
        Assert.Equal(new[] { "?", "BE" }, Texts(Shown(), "Q"));
        // The find after near 2 goes out as exactly one event carrying 1002, to the master client
        // only.
        Assert.Equal(new[] { (byte)177 }, PhotonNetwork.Sent.Select(s => s.Code));
        Assert.Equal((object)1002, PhotonNetwork.Sent[0].Content);
        Assert.Equal(ReceiverGroup.MasterClient, PhotonNetwork.Sent[0].Receivers);
    }
}
