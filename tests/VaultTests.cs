/*
 * Checks the Dvergr Banker. The full play buys it for 250 Coins, pages and upgrades its storage,
 * searches, takes all, reloads, and lets a client use it. Three cases check refused upgrades, a
 * save that cannot write, and a damaged vault file. Bought starts the world from a clean vault and
 * buys a Banker, DepositWood stores 5 Wood and closes the Banker to save, and Leave hides the
 * inventory, destroys the Banker and cleans the vault. The second space-separated part of the
 * revision file is the SHA-256 hex of the vault file.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

public class VaultTests
{
    [Fact]
    public void BankerStoresPagesUpgradesReloadsAndServesAClient()
    {
        var lines = VaultJob.Play().ToList();
        Assert.Contains("Build with 250 Coins: placed Dvergr Banker, 0 Coins left", lines);
        Assert.Contains("Use the Banker: True, Page 1/1, 8x3", lines);
        Assert.Contains("Withdraw the Stone: True; page holds 50 Wood", lines);
        Assert.Contains("Offer 100 Coins: \"You need 250 coins to upgrade.\", 100 Coins kept, Page 1/1, 8x3", lines);
        Assert.Contains("Offer 250 Coins: \"Storage upgraded.\", 0 Coins left, Page 1/1, 8x6", lines);
        // Each tier adds 3 rows: 8x3, then 8x6, and 24 more upgrades make 26 tiers and 78 rows,
        // shown as 75 on page 1 and 3 on page 2.
        Assert.Contains("Offer 250 Coins 24 more times: Page 1/2, 8x75", lines);
        Assert.Contains("Search \"rasp\", next: Page 2/2, 8x3", lines);
        Assert.Contains("Search \"iron\", previous: Page 2/2, 8x3, \"No earlier bank page holds that item.\"", lines);
        Assert.Contains("Take all: page holds nothing, bag holds 50 Wood", lines);
        Assert.Contains("Deposit 20 Wood, stack all: \"$msg_stackall 30\", page holds 50 Wood, bag holds 0 Wood", lines);
        Assert.Contains("Reload the world and use the Banker: Page 1/2, 8x75, page holds 50 Wood", lines);
        Assert.Contains("Next page: Page 2/2, 8x3, page holds 20 Raspberry", lines);
        Assert.Contains("Client moves the Stone to (3, 1): True; Stone now at (3, 1)", lines);
        Assert.Contains("Client withdraws the Wood: True; page holds 10 Stone, client's bag holds 50 Wood", lines);
        Assert.Contains("Client take all: page holds nothing, client's bag holds 20 Raspberry", lines);
        Assert.Contains("Host opens the Banker again: page holds 10 Stone", lines);
    }

    [Fact]
    public void TooFewCoinsBuyNoTierOnTheHostNorForAClient()
    {
        GameObject banker = Bought();
        try
        {
            VaultJob.Use(banker);
            string before = VaultJob.Shown();
            GameWorld.Give("Coins", 249);
            // 249 Coins, one short, buy no tier, and all of them stay.
            Assert.Equal("You need 250 coins to upgrade.", VaultJob.Offer(banker));
            Assert.Equal(249, GameWorld.Count("Coins"));
            // As a client, the guest holds its own 249 Coins; it gets the same refusal, keeps its
            // Coins and sees the Banker unchanged.
            var client = VaultJob.AsClient(guest =>
            {
                guest.GetInventory().AddItem("Coins", 249, 1, 0, 0, "");
                VaultJob.Use(banker);
                return new[] { VaultJob.Offer(banker), guest.GetInventory().CountItems("$item_coins").ToString(), VaultJob.Shown() };
            });
            Assert.Equal(new[] { "You need 250 coins to upgrade.", "249", before }, client);
            VaultJob.Use(banker);
            // The host's view still matches the one read before any offer.
            Assert.Equal(before, VaultJob.Shown());
        }
        finally { Leave(banker); }
    }

    [Fact]
    public void FailedSaveLeavesTheOldVaultFileReadableAndSavesOnceItCan()
    {
        GameObject banker = Bought();
        string file = VaultJob.VaultFile();
        try
        {
            DepositWood(banker);
            // The revision and the file bytes are taken after the first save so they can be
            // compared after the failed one.
            string revision = File.ReadAllText(file + ".revision");
            byte[] saved = File.ReadAllBytes(file);

            // The next save cannot write its temporary file.
            Directory.CreateDirectory(file + ".tmp");
            VaultJob.Use(banker);
            Assert.True(VaultJob.Withdraw("Wood"));
            InventoryGui.instance.Hide();
            // The Wood is withdrawn to the bag, but the save fails on closing and the transfer is
            // reported pending, while the vault file and its revision keep their old contents.
            Assert.Equal("Bank storage has not saved. The transfer is pending.", GameWorld.LastMessage());
            Assert.Equal(revision, File.ReadAllText(file + ".revision"));
            Assert.Equal(saved, File.ReadAllBytes(file));
            // The kept revision still matches the kept bytes, so the old file stays readable.
            Assert.Equal(revision.Split(' ')[1], System.Convert.ToHexString(SHA256.HashData(saved)));

            // Once the .tmp path is free, opening the Banker again shows no Wood, and closing it
            // saves: the revision changes and the bag holds the 5 Wood.
            Directory.Delete(file + ".tmp");
            VaultJob.Use(banker);
            Assert.DoesNotContain("Wood", VaultJob.Holds());
            InventoryGui.instance.Hide();
            Assert.NotEqual(revision, File.ReadAllText(file + ".revision"));
            Assert.Equal(5, GameWorld.Count("Wood"));
        }
        finally
        {
            if (Directory.Exists(file + ".tmp")) Directory.Delete(file + ".tmp");
            Leave(banker);
        }
    }

    [Fact]
    public void DamagedVaultFileIsRefusedUntilItIsWholeAgain()
    {
        GameObject banker = Bought();
        string file = VaultJob.VaultFile();
        try
        {
            DepositWood(banker);
            byte[] saved = File.ReadAllBytes(file);
            byte[] damaged = (byte[])saved.Clone();
            // Flipping every bit of the last byte means the file no longer hashes to the value its
            // revision recorded.
            damaged[^1] ^= 0xFF;
            File.WriteAllBytes(file, damaged);

            // The Banker is reloaded so storage must be read back from the damaged file, and using
            // it opens no container.
            banker = GameWorld.Reload(banker);
            VaultJob.Use(banker);
            Assert.False(InventoryGui.instance.IsContainerOpen());
            Assert.Equal("The Banker could not load storage.", GameWorld.LastMessage());

            // Writing the saved bytes back lets the same Banker load without another reload, and
            // the 5 Wood come out.
            File.WriteAllBytes(file, saved);
            VaultJob.Use(banker);
            Assert.True(VaultJob.Withdraw("Wood"));
            Assert.Equal(5, GameWorld.Count("Wood"));
        }
        finally { Leave(banker); }
    }

    static GameObject Bought()
    {
        GameWorld.Start();
        VaultJob.Clean();
        // Exactly 250 Coins pay for the Banker.
        GameWorld.Give("Coins", 250);
        GameObject banker = VaultJob.Buy();
        Assert.NotNull(banker);
        return banker;
    }

    static void Leave(GameObject banker)
    {
        InventoryGui.instance.Hide();
        GameWorld.Scene.Destroy(banker);
        VaultJob.Clean();
    }

    // The player puts 5 Wood into the Banker and closes it, which saves the vault file.
    static void DepositWood(GameObject banker)
    {
        VaultJob.Use(banker);
        GameWorld.Give("Wood", 5);
        // The 5 Wood go to slot (7, 2), the last slot of an 8x3 page.
        Assert.True(VaultJob.Deposit("Wood", 5, new Vector2i(7, 2)));
        InventoryGui.instance.Hide();
    }
}
