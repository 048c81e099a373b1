/*
 * Runs the example as a separate dotnet process, writes its commands to standard input, and checks
 * the printed text and the settings file the process leaves in its working folder. Run is the only
 * way a test drives the example. After splits the output into one piece per command, and Numbers
 * pulls one value per matching status line, so a test can compare printouts in the order they
 * appeared. The commands advance simulated time ("wait"), fire shots and hits, press menu items
 * and print status, so each test is a timeline written as a list of strings.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Each test runs the example as a user would, in a working folder of its own (so a settings file of its own), with
// the real mod loaded from its MelonInfo, and reads what it prints. One class: the tests run one at a time.
public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets a fresh temporary
    /// folder and starts without a settings file from another test.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("zenvaza").FullName;
    private string Cfg => Path.Combine(dir, "UserData", "MelonPreferences.cfg");

    private string Run(string settings, params string[] commands)
    {
        // With null no file is written, so the example runs with whatever it uses when no settings
        // file exists. Otherwise the given lines, separated by newlines, go under a "[ZenvaZa]"
        // section header.
        if (settings != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
            File.WriteAllText(Cfg, "[ZenvaZa]\n" + settings + "\n");
        }
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
        { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var p = Process.Start(start);
        // The trailing newline ends the last command. Closing input at the next step tells the
        // example that no more commands will come, so it can finish and ReadToEnd can return.
        p.StandardInput.Write(string.Join("\n", commands) + "\n");
        p.StandardInput.Close();
        // The output is read to the end before waiting for exit. If the process waited first, it
        // could block on a full output pipe that nobody drains.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // What the command at index i printed.
    private static string After(string output, int i) => output.Split("\n> ")[i + 1];

    // One number of each status printout, in order.
    private static double[] Numbers(string output, string pattern) =>
        Regex.Matches(output, pattern).Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

    private static double[] Floors(string o) => Numbers(o, @"(\d+) on floors");
    private static double[] Walls(string o) => Numbers(o, @"(\d+) on walls");
    private static double[] Drops(string o) => Numbers(o, @"drops drawn last frame: (\d+)");

    [Fact]
    public void Settings_are_read_back_from_the_file_and_changes_saved()
    {
        var o = Run("BleedAmount = 2\nNameFilter = \"Guard\"", "menu Bleed Amount +", "wait 9", "shoot Guard/Chest");
        // Pressing "+" once takes the value from 2 to 2.25. After(o, 2) is the output of the shoot
        // command.
        Assert.Contains("Bleed Amount -> 2.25", o);
        Assert.Contains("wound created", After(o, 2));
        var cfg = File.ReadAllText(Cfg);
        // Exactly 12 "name = value" lines are expected: the 11 settings checked in the menu test
        // plus NameFilter.
        Assert.Equal(12, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("BleedAmount = 2.25", cfg);
        Assert.Contains("NameFilter = \"Guard\"", cfg);
        Assert.Contains("Enabled = true", cfg);
    }

    [Fact]
    public void Hooks_are_patched_8_s_after_the_first_scene_and_Rehook_retries_before()
    {
        // Waiting 7.9 s and then 0.2 s crosses the 8 s mark inside the second wait. A re-hook
        // after that point should print nothing containing "hooked".
        var o = Run(null, "wait 7.9", "wait 0.2", "menu Re-hook (if hits do nothing)");
        Assert.DoesNotContain("Hooks ready.", After(o, 0));
        Assert.Contains("Hooks ready.", After(o, 1));
        Assert.DoesNotContain("hooked", After(o, 2));

        // A re-hook before 8 s has passed makes the hooks ready at once, so the shot right after
        // it already creates a wound.
        o = Run(null, "menu Re-hook (if hits do nothing)", "shoot Ford/Head");
        Assert.Contains("Hooks ready.", After(o, 0));
        Assert.Contains("wound created", After(o, 1));
    }

    [Fact]
    public void A_shot_limb_gets_a_wound_and_a_spray_of_drops()
    {
        var o = Run(null, "wait 9", "shoot Ford/Head", "wait 0.1", "status");
        Assert.Contains("wound created", After(o, 1));
        Assert.True(Drops(o)[0] >= 20);
    }

    [Fact]
    public void Hits_with_no_shot_in_the_last_1_2_s_or_off_the_shot_line_are_skipped_with_a_reason()
    {
        // The timeline runs as follows. Index 1 is a hit before any shot. Index 3 hits a limb off
        // the path of the head shot. Index 5 comes 1 s after the shot, inside the 1.2 s window.
        // Index 7 comes 1.3 s after the shot, outside the window.
        var o = Run(null, "wait 9", "hit Ford/Chest", "shoot Ford/Head", "hit Ford/Foot_L", "wait 1", "hit Ford/Chest", "wait 0.3", "hit Ford/Chest");
        Assert.Contains("limb hit ignored (no shot in the last 1.2s)", After(o, 1));
        Assert.Contains("skipped: shot path missed this limb", After(o, 3));
        Assert.Contains("wound created", After(o, 5));
        Assert.Contains("limb hit ignored (no shot in the last 1.2s)", After(o, 7));
    }

    [Fact]
    public void Only_bodies_matching_the_name_filter_bleed_until_every_NPC_is_affected()
    {
        var o = Run(null, "wait 9", "shoot Guard/Chest", "menu Affect Every NPC", "shoot Guard/Chest");
        // The expected message shows that the filter in effect in this run is 'Ford', so Guard is
        // skipped until the menu toggle at index 2.
        Assert.Contains("skipped: name has no match for the filter 'Ford'", After(o, 1));
        Assert.DoesNotContain("wound created", After(o, 1));
        Assert.Contains("wound created", After(o, 3));
    }

    [Fact]
    public void Drops_fly_and_stain_floors_with_growing_puddles_and_walls_unless_wall_blood_is_off()
    {
        // The two status printouts come 1 s and 6 s after the shot. The widest puddle must grow by
        // more than 0.1 m between them.
        string[] run = { "wait 9", "shoot Ford/Head", "wait 1", "status", "wait 5", "status" };
        var o = Run(null, run);
        Assert.True(Drops(o)[0] > 0 && Floors(o)[0] > 0 && Walls(o)[0] > 0);
        var widest = Numbers(o, @"widest ([\d.]+) m");
        Assert.True(widest[1] > widest[0] + 0.1);

        // The same timeline with wall blood off must show zero wall stains at both status
        // printouts.
        o = Run("WallBlood = false", run);
        Assert.True(Floors(o)[0] > 0);
        Assert.Equal(new double[] { 0, 0 }, Walls(o));
    }

    [Fact]
    public void A_wound_bleeds_for_about_28_s_and_the_limbs_kick_sets_the_force()
    {
        // The status printouts come 10 s and 40 s after the shot, one on each side of the bleed
        // time. Drops must still be drawn at the first and none at the second.
        var o = Run(null, "wait 9", "shoot Ford/Head", "wait 10", "status", "wait 30", "status");
        Assert.True(Numbers(o, @"-> force x([\d.]+)")[0] > 1.5);
        Assert.True(Drops(o)[0] > 0);
        Assert.Equal(0, Drops(o)[1]);
    }

    [Fact]
    public void A_wet_limb_dragged_over_the_floor_leaves_smears_unless_smearing_is_off()
    {
        string[] run = { "wait 9", "shoot Ford/Foot_L", "wait 1", "drag Ford/Foot_L 1 0 1", "status" };
        var on = Floors(Run(null, run))[0];
        var off = Floors(Run("Smearing = false", run))[0];
        // Floor stain counts are compared from two runs that differ only in Smearing. The failure
        // message shows both counts.
        Assert.True(on >= off + 10, on + " vs " + off);
    }

    [Fact]
    public void Stock_blood_near_a_hit_is_hidden_and_stopped_unless_suppression_is_off()
    {
        // Waiting 9.9 s and then 0.2 s lets the second wait show when stock blood objects start
        // being tracked: none at index 0, three at index 1.
        var o = Run(null, "wait 9.9", "wait 0.2", "shoot Ford/Head", "wait 0.1", "status");
        Assert.DoesNotContain("stock blood objects tracked", After(o, 0));
        Assert.Contains("stock blood objects tracked: 3", After(o, 1));
        Assert.Contains("stock Decal_Splat_01: hidden", o);
        Assert.Contains("stock Blood_Impact: active, stopped, 0 particles", o);
        Assert.Contains("stock Decal_Splat_02: active", o);

        o = Run("SuppressStockBlood = false", "wait 9", "shoot Ford/Head", "wait 0.1", "status");
        Assert.Contains("stock Decal_Splat_01: active", o);
        Assert.Contains("stock Blood_Impact: active, playing, 40 particles", o);
    }

    [Fact]
    public void Stains_darken_after_15_and_60_s_and_follow_the_brightness_unless_aging_is_off()
    {
        // Status printouts come 17 s and 62 s after the shot, then once more after lowering
        // brightness. The last check scales the 62 s colour by 0.9: 0.070 becomes 0.063, 0.008
        // becomes 0.0072 and prints 0.007, and 0.006 becomes 0.0054 and prints 0.005.
        var o = Run(null, "wait 9", "shoot Ford/Head", "wait 17", "status", "wait 45", "status", "menu Blood Brightness -", "status");
        Assert.Contains("colour 0.250 0.005 0.007", After(o, 3));
        Assert.Contains("colour 0.140 0.004 0.006", After(o, 3));
        Assert.Contains("colour 0.070 0.008 0.006", After(o, 5));
        Assert.Contains("colour 0.063 0.007 0.005", After(o, 7));

        o = Run("ColorAging = false", "wait 9", "shoot Ford/Head", "wait 17", "status");
        // With aging off, the whole output holds only a single colour line.
        Assert.Single(Regex.Matches(o, "colour"));
    }

    [Fact]
    public void Max_stains_caps_the_stains_and_the_oldest_go_first()
    {
        var o = Run("MaxStains = 50\nWallBlood = false", "wait 9", "shoot Ford/Head", "wait 17", "status");
        Assert.InRange(Floors(o)[0], 30, 50);
        Assert.Single(Regex.Matches(o, "colour"));   // none left from the first 2 s
    }

    [Fact]
    public void Clear_All_Blood_and_a_scene_load_remove_every_stain_and_drop()
    {
        var o = Run(null, "wait 9", "shoot Ford/Head", "wait 2", "menu Clear All Blood", "wait 0.1", "status",
            "shoot Ford/Head", "wait 2", "scene", "wait 0.1", "status");
        // One zero-stain line comes after Clear All Blood and the other after the scene load.
        // Drops are zero at both printouts.
        Assert.Equal(2, Regex.Matches(o, "stains: 0 on floors, 0 on walls").Count);
        Assert.Equal(new double[] { 0, 0 }, Drops(o));
    }

    [Fact]
    public void A_body_that_jumps_more_than_3_m_stops_bleeding_and_a_shorter_move_does_not()
    {
        // The clearing message is checked in the output of the 7 s wait that follows the second
        // move. The final status must draw no drops.
        var o = Run(null, "wait 9", "shoot Ford/Head", "wait 1", "move Ford -2 0 0", "wait 1", "status", "move Ford 2 0 0", "wait 7", "status");
        Assert.DoesNotContain("wounds cleared", After(o, 4));
        Assert.True(Drops(o)[0] > 0);
        Assert.Contains("body despawned or respawned elsewhere: wounds cleared (Ford)", After(o, 7));
        Assert.Equal(0, Drops(o)[1]);
    }

    [Fact]
    public void The_menu_page_holds_every_setting_and_the_three_functions()
    {
        // Every menu element is pressed once. The expected file lines are what a single press
        // leaves: each toggle flipped, and each number moved one step.
        var o = Run(null, "menu Enabled", "menu Suppress Stock Blood", "menu Blood On Walls", "menu Smearing", "menu Blood Color Aging",
            "menu Affect Every NPC", "menu Bleed Amount +", "menu Spurt Strength -", "menu Puddle Max Radius +", "menu Max Stains -",
            "menu Blood Brightness +", "menu Clear All Blood", "menu Dump Blood Objects (log)", "menu Re-hook (if hits do nothing)");
        Assert.Contains("BoneMenu page ready.", o);
        Assert.DoesNotContain("no such menu element", o);
        var cfg = File.ReadAllText(Cfg);
        foreach (var line in new[] { "Enabled = false", "SuppressStockBlood = false", "WallBlood = false", "Smearing = false", "ColorAging = false",
            "AllNpcs = true", "BleedAmount = 1.25", "SpurtStrength = 0.75", "PuddleMaxRadius = 1", "MaxStains = 650", "BloodBrightness = 1.1" })
            Assert.Contains(line, cfg);
    }

    [Fact]
    public void Dump_lists_blood_near_the_camera_and_a_status_line_comes_every_5_s()
    {
        // The dump runs before any shot, at index 0. The status line is looked for in the output
        // of the 5.5 s wait, at index 3.
        var o = Run(null, "menu Dump Blood Objects (log)", "wait 9", "shoot Ford/Head", "wait 5.5");
        Assert.Contains("Blood_Impact (particles: 40)", After(o, 0));
        Assert.Contains("Decal_Splat_01 [MeshRenderer]", After(o, 0));
        Assert.DoesNotContain("Decal_Splat_02", After(o, 0));
        Assert.Contains("blood status: victims=1", After(o, 3));
    }
}
