/*
 * Checks that links stay in step between peers: a leashed joined player can drop their own link
 * with Backspace, and a player who joins after two links exist is shown both, with no
 * collection-modified error printed on the host.
 */
using System.Linq;
using Xunit;

namespace Tests;

public sealed class LinkSyncTests : WalkTest
{
    [Fact]
    public void AJoinedLeashedPlayerFreesThemselvesWithBackspace()
    {
        Peer bob = HostWith(1)[0];
        Type("key L");
        bob.ShowUntil(this, Shows(1));

        bob.Type("key Backspace");
        Until(() => Links.Length == 0);
        bob.ShowUntil(this, Shows(0));
    }

    [Fact]
    public void TheHostResendsEveryLinkToALateJoinerWithoutAnError()
    {
        Peer[] players = HostWith(2);
        Type("key L");
        players[1].Type("look -2 0 -3");
        players[1].Type("key L");
        Until(() => Links.Length == 2);

        Peer late = Join();
        late.ShowUntil(this, Shows(2), seconds: 5);
        Assert.DoesNotContain("Collection was modified", Printed);
    }
}
