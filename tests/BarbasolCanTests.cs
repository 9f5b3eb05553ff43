/*
 * Checks a can item that, when used, either sprays foam or slides its cartridge open and shut,
 * shows embryo vials and rerolls its scrap value, and packs its state into one saved integer. Each
 * test builds cans through Can, which wires up the model, animation, audio and particles, can load
 * save data, spawns the can on the network and gives it to the player. Slide and Heard then read
 * back the cartridge's offset and the names of the sounds played, in order.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

public class BarbasolCanTests : SceneTest
{
    private BarbasolCanItem Can(float embryoChance, int? saveData = null)
    {
        var can = Build("Barbasol can", networked: true).AddComponent<BarbasolCanItem>();
        can.embryoChance = embryoChance;
        var model = Part<Animation>("BarbasolCan", can);
        Part<Transform>("Cartridge", model);
        var slide = new AnimationClip();
        // The slide clip moves Cartridge's local z linearly from 0 at 0 s to 0.1 at 0.6 s, which
        // is why the tests run 0.7 s after a use and read 0.1 as open and 0 as shut.
        slide.SetCurve("Cartridge", typeof(Transform), "localPosition.z", AnimationCurve.Linear(0f, 0f, 0.6f, 0.1f));
        model.AddClip(slide, "CartridgeSlide");
        Part<Transform>("AmberVials", Part<Transform>("Holder", model));
        can.canAudio = can.gameObject.AddComponent<AudioSource>();
        (can.openClip, can.closeClip, can.fizzClip, can.embryoRevealClip) = (Clip("open"), Clip("close"), Clip("fizz"), Clip("reveal"));
        can.foamParticles = Part<ParticleSystem>("Foam", can);
        can.scrapValue = 40;
        can.gameObject.SetActive(true);
        // Save data goes in before Spawn and InitializeAfterPositioning; the last test relies on
        // this, since a can built with embryoChance 0 but loaded as open and full comes back as
        // 3215.
        if (saveData != null)
        {
            can.LoadItemSaveData(saveData.Value);
        }
        can.GetComponent<Unity.Netcode.NetworkObject>().Spawn();
        can.InitializeAfterPositioning();
        can.playerHeldBy = Player;
        return can;
    }

    private static float Slide(BarbasolCanItem can) => can.slideAnimation.transform.Find("Cartridge").localPosition.z;

    private static string[] Heard(BarbasolCanItem can) => can.canAudio.OneShots.Select(shot => shot.Clip.name).ToArray();

    [Fact]
    public void AFullCan_OpensAndClosesOnEachUse_ShowingItsEmbryosAndTakingItsValueOnce()
    {
        // The level total starts equal to the can's starting value of 40, so its matching the new
        // value after opening, and still after closing, shows the value changed the total only
        // once.
        RoundManager.Instance.totalScrapValueInLevel = 40f;
        var listener = Wake(Enemy<TestEnemy>("Dog", new Vector3(3f, 0f, 0f)));
        var can = Can(1f);
        Frame.Step();
        Assert.False(can.embryoVials.activeSelf);

        can.UseItemOnClient();
        Run(0.7f);
        Assert.True(can.embryoVials.activeSelf);
        Assert.Equal(0.1f, Slide(can), 3);
        Assert.InRange(can.scrapValue, 180, 320);
        Assert.Equal(can.scrapValue, RoundManager.Instance.totalScrapValueInLevel);
        Assert.Equal(new[] { "open", "reveal" }, Heard(can));
        Assert.Equal(2, listener.noises);

        can.UseItemOnClient();
        Run(0.7f);
        Assert.Equal(0f, Slide(can), 3);
        Assert.Equal(can.scrapValue, RoundManager.Instance.totalScrapValueInLevel);
        Assert.Equal(new[] { "open", "reveal", "close" }, Heard(can));
        // The saved value keeps the scrap value above the low four bits, which hold the state;
        // this closed full can saves 7 there and the open one in the last test saves 15, so 8
        // marks an open can.
        Assert.Equal(((can.scrapValue << 4) | 7), can.GetItemDataToSave());
    }

    [Fact]
    public void AnEmptyCan_OnlySpraysFoam()
    {
        var can = Can(0f);
        can.UseItemOnClient();
        can.UseItemOnClient();
        Run(0.7f);
        Assert.Equal(new[] { "fizz", "fizz" }, Heard(can));
        Assert.True(can.foamParticles.isPlaying);
        Assert.Equal(0f, Slide(can));
        Assert.False(can.embryoVials.activeSelf);
        Assert.Equal(40, can.scrapValue);
        // An empty can saves 5 in the low bits, without the 2 that full cans set.
        Assert.Equal(5, can.GetItemDataToSave() & 15);
    }

    [Fact]
    public void TheRoll_FollowsTheIdAndSeedAndMultiplier_AndTheSaveDataKeepsTheState()
    {
        RoundManager.Instance.scrapValueMultiplier = 0.4f;
        var rolled = Enumerable.Range(0, 20).Select(_ => Can(0.5f).GetItemDataToSave()).ToArray();
        // With the multiplier at 0.4 the values fall in 72 to 128, which is 0.4 times the 180 to
        // 320 a full can rolls in the first test.
        Assert.All(rolled, data => Assert.InRange(data >> 4, 72, 128));
        // An embryo chance of 0.5 over 20 cans must give both full and empty ones.
        Assert.Contains(rolled, data => (data & 2) != 0);
        Assert.Contains(rolled, data => (data & 2) == 0);

        // After a reset and a fresh host, a round begun with these arguments must reproduce the
        // very same 20 saved values, so the roll is repeatable for the same setup.
        Frame.Reset();
        new GameObject("NetworkManager").AddComponent<Unity.Netcode.NetworkManager>().StartHost();
        Round.Begin(Genesis, 1, 1234).GetComponent<RoundManager>().scrapValueMultiplier = 0.4f;
        Assert.Equal(rolled, Enumerable.Range(0, 20).Select(_ => Can(0.5f).GetItemDataToSave()));
        RoundManager.Instance.scrapValueMultiplier = 0f;
        // A zero multiplier still leaves a full can worth 1.
        Assert.Equal(1, Can(1f).GetItemDataToSave() >> 4);

        // A rolled, revealed, open full can worth 200 loads open, its slide already out.
        var open = Can(0f, (200 << 4) | 15);
        Assert.Equal(3215, open.GetItemDataToSave());
        Assert.Equal(0.1f, Slide(open), 3);
        Assert.True(open.embryoVials.activeSelf);
        // 813 is value 50 with flags 13 (8 + 4 + 1), an empty can saved open; it loads with the
        // open bit 8 cleared, giving 805, and embryoChance 1 does not make it full.
        Assert.Equal(813 & ~8, Can(1f, 813).GetItemDataToSave());
    }
}
