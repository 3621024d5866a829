using System;
using BepInEx;
using DvergrQuartermaster;
using HarmonyLib;
using UnityEngine;
using Valheim.GUIFramework;

/// <summary>
/// Banker piece the local player can hover, use and offer items to. It plays an occasional ambient
/// voice line while that player is nearby.
/// </summary>
public sealed class QuartermasterPiece : MonoBehaviour, Interactable, Hoverable {
    internal static EffectList Voice;
    const float AmbientVoiceQuietPeriod = 3f;
    /// <summary>
    /// Shared by every banker. When one speaks, any other banker that comes due within the next 3
    /// seconds reschedules instead of speaking, so nearby bankers do not talk over each other.
    /// </summary>
    static float ambientQuietUntil;
    float nextVoice;
    Animator body;
    public float GetHoverOffset() {
        return 1f;
    }

    public string GetHoverName() {
        return "Dvergr Banker";
    }

    public string GetHoverText() {
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Open bank");
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
        Player player = user as Player;
        // Returning false leaves held input and non-local, dead, teleporting or cutscene players
        // unhandled.
        if (hold || player == null || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || player.InCutscene()) {
            return false;
        }
        // Each later check returns true when it blocks, which consumes the use. Only after all of
        // them pass does RemoteSaveGuard receive the callback that opens the bank.
        if (!DvergrBuildInvestment.AllowInteraction(gameObject, player)) {
            return true;
        }
        if (!CharacterSaveCheckpoint.CanInteract(player)) {
            return true;
        }
        return RemoteSaveGuard.Interact(this, player, () => QuartermasterPlugin.Open(this, user, false));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        Player player = user as Player;
        if (player == null || player != Player.m_localPlayer || item == null) {
            return false;
        }
        if (!DvergrBuildInvestment.AllowInteraction(gameObject, player)) {
            return true;
        }
        // Only coin offers made from a client need a linked local character. The host skips this
        // check.
        if (item.m_shared.m_name == "$item_coins" && ZNet.instance != null && !ZNet.instance.IsServer() && !SharedVaultLink.RequireLocalCharacter(player)) {
            return true;
        }
        if (!CharacterSaveCheckpoint.CanInteract(player)) {
            return true;
        }
        return RemoteSaveGuard.Interact(this, player, () => QuartermasterPlugin.OfferUpgrade(this, user, item));
    }

    /// <summary>
    /// Uses this object's own ZNetView first, then the View of a parent NomadLongship, and null
    /// when neither exists.
    /// </summary>
    internal ZNetView BankView {
        get {
            ZNetView view = GetComponent<ZNetView>();
            if (view != null) {
                return view;
            }
            NomadLongship nomad = GetComponentInParent<NomadLongship>();
            return nomad == null ? null : nomad.View;
        }
    }

    void Start() {
        body = GetComponentInChildren<Animator>(true);
        DvergrPresentation.Stand(body);
        // The first ambient line is due 15 to 35 seconds after spawn.
        nextVoice = Time.time + UnityEngine.Random.Range(15f, 35f);
    }

    void Update() {
        Player player = Player.m_localPlayer;
        if (player) {
            DvergrPresentation.MaintainIdlePose(body);
        }
        // A squared distance below 100 means the player is within 10 metres.
        if (player && Time.time >= nextVoice && (player.transform.position - transform.position).sqrMagnitude < 100f) {
            if (Time.time < ambientQuietUntil) {
                ScheduleAmbientVoice();
                return;
            }
            PlayVoice();
        }
    }

    internal void PlayVoice() {
        // This is an 8 second cooldown per banker. Because lastVoice starts at negative infinity,
        // the first call always passes it.
        if (Voice == null || Time.time - lastVoice < 8f) {
            return;
        }
        DvergrPresentation.PlayNativeVoice(transform);
        lastVoice = Time.time;
        ambientQuietUntil = lastVoice + AmbientVoiceQuietPeriod;
        ScheduleAmbientVoice();
    }

    void ScheduleAmbientVoice() {
        nextVoice = Time.time + UnityEngine.Random.Range(28f, 42f);
    }

    float lastVoice = float.NegativeInfinity;
}
