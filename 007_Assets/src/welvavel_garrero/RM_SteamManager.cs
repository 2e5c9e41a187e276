/*
 * Keeps a single Steamworks host object alive across scenes and exposes its state through static
 * members. AutoCreate builds it before the first scene loads, Awake keeps only the first instance
 * and starts initialization, and OnDestroy resets the static state. Other classes read
 * IsInitialized and SteamId and subscribe to its static events to receive results.
 */
using System;
using UnityEngine;

//Steamworksを扱うクラス
public sealed class RM_SteamManager : MonoBehaviour {

    // マイクロトランザクション承認結果のハンドラ
    public static event Action<ulong, bool> OnMicroTxnAuthorization;

    // WebAPI 認証チケットの取得結果(ok / ticketHex)
    public static event Action<bool, string> OnWebApiAuthTicket;

    //動作しているかフラグ
    static bool isInitialized;
    public static bool IsInitialized => isInitialized;

    //ユーザーのSteamID
    static ulong steamId;
    /// <summary>
    /// Reads as 0 while not initialized, whatever value steamId holds.
    /// </summary>
    public static ulong SteamId => IsInitialized ? steamId : default;
    static RM_SteamManager instance;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void AutoCreate() {
        if (instance != null) { return; }
        var go = new GameObject("RM_SteamManager");
        instance = go.AddComponent<RM_SteamManager>();
        DontDestroyOnLoad(go);
    }

    void Awake() {
        // A second copy, such as one placed in a scene, destroys itself so that only the first
        // instance stays.
        if (instance != null && instance != this) {
            Destroy(gameObject);
            return;
        }
        instance = this;
        InitializeSteam();
    }

    void Update() {
    }

    /// <summary>
    /// Resetting the statics here makes IsInitialized false and SteamId 0 once the host object is
    /// gone.
    /// </summary>
    private void OnDestroy() {
        isInitialized = false;
        steamId = 0;
        if (instance == this) { instance = null; }
    }

    /// <summary>
    /// サーバー向けの WebAPI 認証チケットの発行を要求する。
    /// 結果は OnWebApiAuthTicket(成否, チケットの hex)で返る。
    /// 発行を始められない場合は false。
    /// </summary>
    public static bool RequestWebApiAuthTicket(string identity) {
        // この環境ではチケットを発行できないため、紐づけ側に判断させる(例外にしない)。
        return false;
    }

    void InitializeSteam() {
    }
}
