/*
 * Checks a climb spot that carries the local player and navmesh enemies over an electric fence by
 * ladders on each side. Climb builds the fence, two ladders with their position nodes, a navmesh
 * link across the fence and navmesh on both sides. The first test checks where the ladder nodes
 * sit as the player moves; the other two walk an enemy onto the link and check that it is carried
 * over, that power coming on mid-climb leaves the link open until it is across, and that a stun
 * drops it back onto the navmesh.
 */
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace JPOGGenesis.Tests;

public class FenceClimbTests : SceneTest
{
    /// <summary>A 6 m fence along X at the origin with a climb spot; the navmesh ends 1.5 m from it on each side.</summary>
    private FenceClimb Climb(PowerGrid grid)
    {
        var fence = Build("Fence").AddComponent<ElectricFence>();
        fence.grid = grid;
        // The wires span 20 m along X and 6 m up and are 0.2 m thick, so their faces sit at z =
        // ±0.1 and their top at y = 6.
        Part<BoxCollider>("Wires", fence, new Vector3(0f, 3f, 0f)).size = new Vector3(20f, 6f, 0.2f);
        var climb = Build("Climb", parent: fence.transform).AddComponent<FenceClimb>();
        climb.front = Ladder("Front", climb);
        climb.back = Ladder("Back", climb);
        // The expected node heights below fit a bottom 0.3 m above the stand value read linearly
        // across the link's 2 m width: front {0, 1} at x = 0.5 gives 0.75 + 0.3 = 1.05 and at x =
        // 1 gives 1.3, while the single back value 0.5 gives 0.8 anywhere.
        climb.frontStand = new[] { 0f, 1f };
        climb.backStand = new[] { 0.5f };
        var link = climb.gameObject.AddComponent<NavMeshLink>();
        (link.startPoint, link.endPoint, link.width) = (new Vector3(0f, 0f, -1.5f), new Vector3(0f, 0f, 1.5f), 2f);
        climb.gameObject.SetActive(true);
        Wake(fence);
        NavMesh.AddArea(new Bounds(new Vector3(0f, 0f, -5f), new Vector3(10f, 0f, 7f)));
        NavMesh.AddArea(new Bounds(new Vector3(0f, 0f, 5f), new Vector3(10f, 0f, 7f)));
        return climb;
    }

    private static InteractTrigger Ladder(string name, FenceClimb climb)
    {
        var ladder = Part<InteractTrigger>(name, climb);
        ladder.isLadder = true;
        ladder.ladderPlayerPositionNode = Part<Transform>("Player node", ladder);
        ladder.ladderHorizontalPosition = Part<Transform>("Horizontal", ladder);
        ladder.bottomOfLadderPosition = Part<Transform>("Bottom", ladder);
        ladder.topOfLadderPosition = Part<Transform>("Top", ladder);
        return ladder;
    }

    [Fact]
    public void TheLadderNodes_FollowTheLocalPlayerAlongTheFence_ButNotDuringAClimb()
    {
        var climb = Climb(Grid());
        Player.transform.position = new Vector3(0.5f, 0f, -3f);
        Frame.Step();
        // Nodes take the player's x; front ones sit 0.52 m before the fence and back ones 0.52 m
        // past it, the player node 0.3 m above the bottom and the back top 0.15 m above the 6 m
        // wires.
        Near(new Vector3(0.5f, 1.05f, -0.52f), climb.front.bottomOfLadderPosition.position);
        Near(new Vector3(0.5f, 1.35f, -0.52f), climb.front.ladderPlayerPositionNode.position);
        Near(new Vector3(0.5f, 0.8f, 0.52f), climb.back.bottomOfLadderPosition.position);
        Near(new Vector3(0.5f, 6.15f, 0f), climb.back.topOfLadderPosition.position);

        Player.transform.position = new Vector3(3f, 0f, -3f);
        Frame.Step();
        // At x = 3 the nodes stop at x = 1, the edge of the 2 m wide link.
        Near(new Vector3(1f, 1.3f, -0.52f), climb.front.bottomOfLadderPosition.position);

        Use(climb.front);
        Player.transform.position = new Vector3(-1f, 1f, -0.5f);
        Frame.Step();
        // During the climb the nodes keep the last tracked x of 1 instead of following the player
        // to -1.
        Assert.Equal(1f, climb.back.bottomOfLadderPosition.position.x, 3);
    }

    [Fact]
    public void AnEnemyOnTheLink_IsCarriedOverTheFence_WhichOnlyOpensToEnemiesWithoutPower()
    {
        var grid = Grid();
        var climb = Climb(grid);
        var link = climb.GetComponent<NavMeshLink>();
        var raptor = Enemy<TestEnemy>("Raptor", new Vector3(0f, 0f, -5f));
        var agent = raptor.gameObject.AddComponent<NavMeshAgent>();
        Wake(raptor);
        Frame.Step();
        Assert.True(link.enabled);
        raptor.SetDestinationToPosition(new Vector3(0f, 0f, 5f));

        var highest = 0f;
        // Over 240 frames the highest point must pass 6 m, so the enemy was lifted over the top of
        // the wires rather than walked through them.
        for (var frame = 0; frame < 60 * 4; frame++)
        {
            Frame.Step();
            highest = Mathf.Max(highest, raptor.transform.position.y);
        }
        Assert.True(agent.isOnOffMeshLink);
        // While on the link the enemy is moved by the climb rather than by the agent's own link
        // traversal, which comes back on once it is over.
        Assert.False(agent.autoTraverseOffMeshLink);
        Assert.True(highest > 6f);
        // The power comes on mid-climb: the link stays until the enemy is over.
        grid.RequestSetPowered(true);
        Run(0.5f);
        // Half a second after power returns the link is still open, since the enemy is still on
        // it.
        Assert.True(link.enabled);
        Run(4f);
        Assert.False(agent.isOnOffMeshLink);
        Assert.True(agent.autoTraverseOffMeshLink);
        // Past 1.4 m, next to where the far navmesh starts at 1.5 m, it has crossed; only then is
        // the link closed for the powered fence.
        Assert.True(raptor.transform.position.z > 1.4f);
        Assert.False(link.enabled);
    }

    [Fact]
    public void AnEnemyStunnedOnTheFence_DropsAndLandsOnTheNavmesh()
    {
        Climb(Grid());
        var raptor = Enemy<TestEnemy>("Raptor", new Vector3(0f, 0f, -5f));
        var agent = raptor.gameObject.AddComponent<NavMeshAgent>();
        Wake(raptor);
        Frame.Step();
        raptor.SetDestinationToPosition(new Vector3(0f, 0f, 5f));
        // Steps until it is 3 m up on the wires, with a 10 s limit so the loop ends even if it
        // never gets there.
        while (raptor.transform.position.y < 3f && Time.time < 10f)
        {
            Frame.Step();
        }
        // Its AI stops steering it while it is stunned.
        raptor.moveTowardsDestination = false;
        raptor.SetEnemyStunned(true, 3f);
        Run(1.5f);
        // Stunned for 3 s, after 1.5 s it has landed at the link's start point, z = -1.5, the
        // navmesh edge on its own side, off the link and with auto traversal restored.
        Near(new Vector3(0f, 0f, -1.5f), raptor.transform.position);
        Assert.False(agent.isOnOffMeshLink);
        Assert.True(agent.autoTraverseOffMeshLink);
    }
}
