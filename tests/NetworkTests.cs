/*
 * Tests multiplayer behaviour. Stored IRS items in his sight lead him to drop them as one sealed
 * Money Bag, and clients report their stored total to the host. The host drives the seizure
 * through RPCs, and clients follow only the host's state messages. PhotonNetwork.Sent holds the
 * outgoing RPCs for inspection, and View.Deliver feeds in an RPC as if it came from a given
 * sender.
 */
using System.Linq;
using Huissier;
using InternalRevenueStorage.Components;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static World;

public class NetworkTests
{
    static PhotonView View => Ai.GetComponent<PhotonView>();
    /// <summary>
    /// True when any recorded RPC matches both the method name and the target.
    /// </summary>
    static bool Sent(string method, RpcTarget target) => PhotonNetwork.Sent.Any(s => s.method == method && s.target == target);

    [Fact]
    public void J18_StoredItemsInSightAreDroppedAsOneSealedMoneyBag()
    {
        // The first pass has nothing stored, so no seizure may start within 4 s. The second pass
        // has 300 and 500 stored, so a seizure must start.
        foreach (var stored in new[] { new int[0], new[] { 300, 500 } })
        {
            Start();
            var storage = PlayerController.instance.gameObject.AddComponent<StorageComponent>().StorageManager;
            storage.Stored.AddRange(stored);
            Face(Player, new Vector3(20f, 0f, 17f));
            Spawn(new Vector3(20f, 0f, 18f), Vector3.forward);
            Assert.Equal(stored.Length > 0, RunUntil(() => Logged("Seizing the IRS bag of Player"), 4f));
        }
        // These checks run on the second pass's world: exactly one Money Bag, dropped within 1 m
        // of the player.
        var bag = ValuableDirector.instance.valuableList.Single(v => v.name == "Money Bag");
        Assert.True(Vector3.Distance(bag.transform.position, Player.transform.position) < 1f);
        Engine.Run(0.2f);
        Assert.True(Seals.IsSealed(bag.physGrabObject));
        // 480 is 60% of the 800 stored, the same ratio as the 1000-to-600 stamp in J8.
        Assert.Equal(480f, bag.dollarValueCurrent);
        Assert.True(RunUntil(() => Logged("Confiscated Money Bag"), 5f));
    }

    [Fact]
    public void J18_AClientReportsItsBagAndTheHostSeizesOnIt()
    {
        Start();
        JoinAsClient();
        PlayerController.instance.gameObject.AddComponent<StorageComponent>().StorageManager.Stored.Add(800);
        Spawn(new Vector3(10f, 0f, 10f), Vector3.forward);
        Engine.Run(2f);
        // The client sends the total of 800 to the master client only.
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "HuissierBagReportRPC" && s.target == RpcTarget.MasterClient && (int)s.args[0] == 800);

        Start();
        GameManager.gameMode = 1;
        var guest = PlayerAvatar.Create("Guest", new Vector3(20f, 0f, 20f), false);
        // The host player is moved far away, so only the guest is in front of him.
        Player.transform.position = new Vector3(2f, 0f, 38f);
        Face(guest, new Vector3(20f, 0f, 17f));
        Spawn(new Vector3(20f, 0f, 18f), Vector3.forward);
        // A negative total is ignored and he stays in Patrol. A total of 700 then makes him seize
        // the guest's bag and send the seize RPC with the guest's ViewID.
        View.Deliver("HuissierBagReportRPC", guest.photonView.Owner, -50);
        Engine.Run(0.5f);
        Assert.Equal(HuissierAI.State.Patrol, Ai.state);
        View.Deliver("HuissierBagReportRPC", guest.photonView.Owner, 700);
        Engine.Run(4f);
        Assert.True(Logged("Seizing the IRS bag of Guest"));
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "HuissierSeizeBagRPC" && (int)s.args[0] == guest.photonView.ViewID);
    }

    [Fact]
    public void J19_TheHostRunsTheSeizureThroughItsRPCs()
    {
        Start();
        GameManager.gameMode = 1;
        Face(Player, new Vector3(20f, 0f, 17f));
        var item = Held(1000f);
        Spawn(new Vector3(20f, 0f, 18f), Vector3.forward);
        // On the host, the archive, seal and stamp RPCs go to All. The state RPC goes to Others
        // and carries Inspect and the holder's ViewID.
        Assert.True(RunUntil(() => item.dollarValueCurrent == 600f, 5f));
        Assert.True(Sent("HuissierArchiveRPC", RpcTarget.All));
        Assert.True(Sent("HuissierSealRPC", RpcTarget.All));
        Assert.True(Sent("HuissierStampRPC", RpcTarget.All));
        Assert.Contains(PhotonNetwork.Sent, s => s.method == "HuissierStateRPC" && s.target == RpcTarget.Others
            && (int)s.args[0] == (int)HuissierAI.State.Inspect && (int)s.args[1] == Player.photonView.ViewID);
        // The tug RPC comes next and the stash follows within 3.5 s, after which the item is
        // hidden.
        Assert.True(RunUntil(() => Sent("HuissierTugRPC", RpcTarget.All), 3f));
        Engine.Run(3.5f);
        Assert.True(Sent("HuissierStashRPC", RpcTarget.All));
        Assert.False(item.GetComponent<Renderer>().enabled);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void J19_AClientFollowsTheHostsStateAndIgnoresAnyoneElse()
    {
        Start();
        var host = JoinAsClient();
        var item = Held(1000f);
        var ai = Spawn(new Vector3(20f, 0f, 18f), Vector3.forward);
        // On a client he stays in Spawn and the item keeps 1000 after 4 s, so nothing is decided
        // locally.
        Engine.Run(4f);
        Assert.Equal(HuissierAI.State.Spawn, ai.state);
        Assert.Equal(1000f, item.dollarValueCurrent);

        // A state RPC from a player other than the host is ignored.
        View.Deliver("HuissierStateRPC", new Photon.Realtime.Player(5, "Cheat"), (int)HuissierAI.State.Angry, Player.photonView.ViewID, -1);
        Assert.Equal(HuissierAI.State.Spawn, ai.state);
        View.Deliver("HuissierStateRPC", host, (int)HuissierAI.State.Inspect, Player.photonView.ViewID, item.physGrabObject.photonView.ViewID);
        Assert.Equal(HuissierAI.State.Inspect, ai.state);
        // The host's seal RPC applies the sealed value of 600.
        View.Deliver("HuissierSealRPC", host, item.physGrabObject.photonView.ViewID, 600f, 2f);
        Assert.Equal(600f, item.dollarValueCurrent);
        // A missing mass argument, with an int where a float is expected, makes delivery throw
        // ArgumentException.
        Assert.Throws<System.ArgumentException>(() => View.Deliver("HuissierSealRPC", host, item.physGrabObject.photonView.ViewID, 600));
    }
}
