/*
 * Checks what booting the plugin through BepInEx's chain loader leaves behind: the asset and build
 * log lines, the registered item and prefab, and the written config file. It also checks that the
 * plugin refuses to load without LethalLib.
 */
using BepInEx.Bootstrap;
using Xunit;

namespace GrappleHook.Tests;

public class LoadTests : World
{
    [Fact]
    public void The_chain_loader_loads_the_assets_builds_the_item_and_writes_the_config()
    {
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains(
            "Grapple: assets loaded (gun True, hook True, cable True, sounds True/True/True/True/True, icon True)."));
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Grapple: item built from \"Pro-flashlight\""));
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("Grapple Hook 0.1.0 loaded."));
        Assert.Equal("Grapple hook", Registry.Item.itemName);
        Assert.NotNull(Registry.Prefab.GetComponent<GrappleItem>());
        string config = File.ReadAllText(Path.Combine(ConfigFolder, Plugin.Guid + ".cfg"));
        // Lines starting "## " are entry descriptions once the "## Settings" and "## Plugin"
        // header lines are left out, so exactly 12 entries are counted.
        Assert.Equal(12, config.Split('\n').Count(l => l.StartsWith("## ") && !l.StartsWith("## Settings") && !l.StartsWith("## Plugin")));
        Assert.Contains("Pull speed = 14", config);
    }

    [Fact]
    public void A_plugin_whose_hard_dependency_is_absent_is_not_loaded()
    {
        // The plugin is loaded alone, without LethalLib beside it, so it must fail the dependency
        // check.
        Chainloader.Load(typeof(Plugin));
        Assert.False(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("missing dependencies: evaisa.lethallib"));
    }
}
