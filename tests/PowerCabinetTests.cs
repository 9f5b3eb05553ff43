/*
 * Checks the breaker cabinet against real power grids. A helper builds a networked cabinet with
 * one sector per zone, each sector tied to a sub-circuit of the park that follows its switch. It
 * wakes the sections before the cabinet and then steps one frame. The tests crank the primer to
 * power the park, press section buttons and cut power by request or by the apparatus flag, reading
 * lens and pilot materials, label colours, hover tips and audio at each state. The last test
 * compares which sections start off across two rounds that share one seed.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace JPOGGenesis.Tests;

public class PowerCabinetTests : LensTest
{
    /// <summary>A cabinet with a section per zone, each a sub-circuit of the park that follows its button.</summary>
    private PowerCabinet Cabinet(PowerGrid park, params string[] zones)
    {
        // Sections are built unwoken, so every field is set before any of them wakes.
        var sections = zones.Select(zone => Grid(zone, "Park", followsParent: true, wake: false)).ToArray();
        var cabinet = Build("Cabinet", networked: true).AddComponent<PowerCabinet>();
        cabinet.grid = park;
        // Each sector's parts are children of the cabinet named after its zone. The tests read the
        // button renderer's second material slot as the lens, and it starts black here.
        cabinet.sectors = sections.Select(grid => new PowerCabinet.Sector
        {
            grid = grid,
            trigger = Part<InteractTrigger>(grid.zone + " button", cabinet),
            button = Renderer(grid.zone + " lens", cabinet, Material("body"), black),
            amberLamp = Renderer(grid.zone + " amber", cabinet),
            greenLamp = Renderer(grid.zone + " green", cabinet),
            label = Part<TMP_Text>(grid.zone + " label", cabinet),
        }).ToArray();
        foreach (var sector in cabinet.sectors)
        {
            sector.label.text = sector.grid.zone;
        }
        // Three primer lamps, one per crank stroke. Lit counts the ones whose material is no
        // longer black.
        cabinet.primerLamps = new[] { Renderer("lamp 1", cabinet), Renderer("lamp 2", cabinet), Renderer("lamp 3", cabinet) };
        (cabinet.blackLens, cabinet.redLens, cabinet.warmWhiteLens) = (black, red, white);
        (cabinet.amberPilot, cabinet.amberPilotOff, cabinet.greenPilot, cabinet.greenPilotOff) = (amber, amberOff, green, greenOff);
        cabinet.crankTrigger = Part<InteractTrigger>("crank", cabinet);
        cabinet.audioSource = cabinet.gameObject.AddComponent<AudioSource>();
        cabinet.powerOnClip = Clip("power on");
        cabinet.buttonClips = new[] { Clip("click") };
        cabinet.crankClips = new[] { Clip("crank") };
        cabinet.hum = Part<AudioSource>("hum", cabinet);
        // The hum is a separate source with a 5 s clip that must not start by itself. The tests
        // expect it to play only while the park is powered.
        cabinet.hum.clip = Clip("hum", 5f);
        cabinet.hum.playOnAwake = false;
        // The scene wakes every object before netcode spawns them.
        cabinet.gameObject.SetActive(true);
        // Sections wake and spawn before the cabinet. One frame then runs, so the assertions see
        // the cabinet after its first update.
        foreach (var grid in sections)
        {
            Wake(grid);
        }
        Wake(cabinet);
        Frame.Step();
        return cabinet;
    }

    /// <summary>
    /// Counts lamps whose shared material differs from the black lens. It is 0 before any stroke
    /// and should rise by one per stroke, up to 3.
    /// </summary>
    private int Lit(PowerCabinet cabinet) => cabinet.primerLamps.Count(lamp => lamp.sharedMaterial != black);

    [Fact]
    public void ThePrimerPowersThePark_AndEachButtonSwitchesItsSection()
    {
        var park = Grid();
        var cabinet = Cabinet(park, "Hatchery", "Safari");
        var hatchery = cabinet.sectors[0];
        // Before power the lens is red, the amber pilot is lit and the green one is off. The tip
        // already offers to switch the section off, because a following section starts switched
        // on.
        Assert.Equal(red, hatchery.button.sharedMaterials[1]);
        Assert.Equal(amber, hatchery.amberLamp.sharedMaterial);
        Assert.Equal(greenOff, hatchery.greenLamp.sharedMaterial);
        Assert.Equal(new Color32(255, 239, 218, 255), (Color32)hatchery.label.color);
        Assert.Equal("Switch off Hatchery : [LMB]", hatchery.trigger.hoverTip);
        Assert.False(cabinet.hum.isPlaying);

        // Each stroke is one use plus 0.8 s, long enough for the crank to finish. After stroke n
        // exactly n lamps are lit, and the third stroke powers the park, lighting the last lamp
        // green.
        for (var stroke = 1; stroke <= 3; stroke++)
        {
            Use(cabinet.crankTrigger);
            Run(0.8f);
            Assert.Equal(stroke, Lit(cabinet));
        }
        Assert.True(park.Powered);
        Assert.Equal(green, cabinet.primerLamps[2].sharedMaterial);
        Assert.True(cabinet.hum.isPlaying);
        Assert.Contains(cabinet.audioSource.OneShots, shot => shot.Clip == cabinet.powerOnClip);
        // With power, a switched-on section's lens turns white, its green pilot lights and its
        // label darkens.
        Assert.Equal(white, hatchery.button.sharedMaterials[1]);
        Assert.Equal(green, hatchery.greenLamp.sharedMaterial);
        Assert.Equal(new Color32(41, 30, 16, 255), (Color32)hatchery.label.color);

        // The section reads unpowered only after two frames. The other section keeps power, so
        // each button switches only its own sub-circuit.
        Use(hatchery.trigger);
        Frame.Step();
        Frame.Step();
        Assert.False(hatchery.grid.Powered);
        Assert.True(cabinet.sectors[1].grid.Powered);
        Assert.Equal(black, hatchery.button.sharedMaterials[1]);
        Assert.Equal(amberOff, hatchery.amberLamp.sharedMaterial);
        Assert.Equal(new Color32(178, 180, 177, 255), (Color32)hatchery.label.color);
        Assert.Equal("Switch on Hatchery : [LMB]", hatchery.trigger.hoverTip);

        // Power loss empties the primer and stops the hum.
        park.RequestSetPowered(false);
        Frame.Step();
        Assert.Equal(0, Lit(cabinet));
        Assert.False(cabinet.hum.isPlaying);
    }

    [Fact]
    public void CrankStrokes_AreSpacedByTheCrank_AndNoneCountWhileLocked()
    {
        var park = Grid();
        var cabinet = Cabinet(park, "Hatchery");
        // Two uses in a row must not count as two strokes. Across these four uses only two lamps
        // light.
        Use(cabinet.crankTrigger);
        Use(cabinet.crankTrigger);
        Run(0.72f);
        Assert.True(cabinet.crankTrigger.interactable);
        Use(cabinet.crankTrigger);
        Run(0.1f);
        Assert.Equal(1, Lit(cabinet));
        Use(cabinet.crankTrigger);
        Run(0.8f);
        Assert.Equal(2, Lit(cabinet));

        // The permanent power-off flag empties the primer within 0.1 s. It locks the crank with a
        // "No power" tip and locks the section button too.
        RoundManager.Instance.powerOffPermanently = true;
        Run(0.1f);
        Assert.Equal(0, Lit(cabinet));
        Assert.False(cabinet.crankTrigger.interactable);
        Assert.Equal("No power", cabinet.crankTrigger.disabledHoverTip);
        Assert.False(cabinet.sectors[0].trigger.interactable);
    }

    [Fact]
    public void WithSomeSectionsStartOff_TwoOrThreeStartOff_TheSameOnesForTheSameSeed()
    {
        // With SectionsStartOff on, two or three of the five sections start switched off.
        GenesisConfig.SectionsStartOff.Value = true;
        string[] zones = { "A", "B", "C", "D", "E" };
        var first = Cabinet(Grid(), zones).sectors.Select(s => s.grid.SwitchedOn).ToArray();
        Assert.InRange(first.Count(on => !on), 2, 3);
        // A fresh frame, host and round with the same seed, 1234, must give the same on/off
        // pattern.
        Frame.Reset();
        new GameObject("NetworkManager").AddComponent<Unity.Netcode.NetworkManager>().StartHost();
        Round.Begin(Genesis, 1, 1234);
        Assert.Equal(first, Cabinet(Grid(), zones).sectors.Select(s => s.grid.SwitchedOn));

        // StartPowered wins over SectionsStartOff, which is still on, so every section starts
        // switched on.
        GenesisConfig.StartPowered.Value = true;
        Assert.All(Cabinet(Grid("Powered park"), "F", "G", "H").sectors, s => Assert.True(s.grid.SwitchedOn));
    }
}
