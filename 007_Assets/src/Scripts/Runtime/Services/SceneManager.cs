/*
 * Keeps a persistent Share scene open and swaps other scenes around it, using Unity's SceneManager
 * and UniTask. Awake keeps a single instance, subscribes to sceneLoaded and loads Share if it is
 * not already open. ChangeScene unloads every open scene except Share, frees unused assets and
 * then adds the requested scene. AddScene, ReloadScene and RemoveScene load or unload one scene
 * directly. After each change and on every sceneLoaded event, audio listeners are switched so that
 * only those under Share stay enabled.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System;
using UnityEngine.SceneManagement;
using UnityEngine.SceneManagement;
using UnityEngine;


public class Co_SceneManager : OdinSingletonMonoBehaviour<Co_SceneManager>
{
    public enum SceneName
    {
        Town,
        Share,
        VTuberStreamingRuntime,
        VTuberHome,
        VTuberModelCreate,
    }

    protected override void Awake()
    {
        // When more than one object is tagged SceneManager, this one destroys itself and returns
        // before subscribing or loading, so those steps are not repeated.
        if (GameObject.FindGameObjectsWithTag("SceneManager").Length > 1)
        {
            Destroy(this.gameObject);//Destroyを使うことで「x」のオブジェクトを破壊
            return;//ここで処理をストップする
        }

        // Unsubscribing first keeps this instance from registering HandleSceneLoaded twice.
        SceneManager.sceneLoaded -= HandleSceneLoaded;
        SceneManager.sceneLoaded += HandleSceneLoaded;

        List<string> list = GetCurrentSceneNames();
        bool isLoaded = false;
        foreach (string name in list)
        {
            if (name == "Share")
            {
                isLoaded = true;
            }
        }

        if (isLoaded == false)
        {
            // LoadScene defaults to Single mode, which closes every open scene, and
            // DontDestroyOnLoad keeps this object alive through that replacement.
            DontDestroyOnLoad(this.gameObject);//この処理を挟んであげれば破壊されないようになる！
            SceneManager.LoadScene("Share");
        }

        NormalizeAudioListenersForShareAuthority();
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= HandleSceneLoaded;
    }

    /// <summary>
    /// sceneLoaded fires once a load has finished, so this catches scenes that were not yet in
    /// place when the normalize call after a LoadScene ran.
    /// </summary>
    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        NormalizeAudioListenersForShareAuthority();
    }
    private async void Start()
    {
    }
    private void Update()
    {
    }




    public void ChangeScene(SceneName name)
    {
        OnChangeScene(name).Forget();
    }

    async UniTask OnChangeScene(SceneName name)
    {
        int count = SceneManager.sceneCount;

        // Walking from the last index down means each unload leaves the indices still to be
        // visited unchanged. For example, with [Share, VTuberHome] open, i=1 unloads VTuberHome
        // and i=0 keeps Share. VTuberModelCreate is then added, giving [Share, VTuberModelCreate].
        for (int i = count - 1; i >= 0; i--)
        {
            var sm = SceneManager.GetSceneAt(i);
            if (sm.name != "Share")
            {
                sm = SceneManager.GetSceneAt(i);
                await SceneManager.UnloadSceneAsync(sm.name);//当たったものを指定して削除
            }
        }

        // This runs after every unload has been awaited, so assets used only by the closed scenes
        // can be released.
        await Resources.UnloadUnusedAssets();

        if (name == SceneName.VTuberStreamingRuntime)
        {
            SceneManager.LoadScene("VTuberStreamingRuntime", LoadSceneMode.Additive);
        }
        if (name == SceneName.VTuberHome)
        {
            SceneManager.LoadScene("VTuberHome", LoadSceneMode.Additive);
        }
        if (name == SceneName.VTuberModelCreate)
        {
            SceneManager.LoadScene("VTuberModelCreate", LoadSceneMode.Additive);
        }
        if (name == SceneName.Share)
        {
            SceneManager.LoadScene("Share", LoadSceneMode.Additive);
        }

        // LoadScene completes on the next frame, so this pass may not see the new scene yet, and
        // HandleSceneLoaded repeats it once the scene is in.
        NormalizeAudioListenersForShareAuthority();
    }



    public async UniTask ReloadScene(SceneName name)
    {
        if (name == SceneName.VTuberStreamingRuntime)
        {
            SceneManager.LoadScene("VTuberStreamingRuntime", LoadSceneMode.Additive);
        }
        if (name == SceneName.VTuberHome)
        {
            SceneManager.LoadScene("VTuberHome", LoadSceneMode.Additive);
        }
        if (name == SceneName.VTuberModelCreate)
        {
            SceneManager.LoadScene("VTuberModelCreate", LoadSceneMode.Additive);
        }
        if (name == SceneName.Share)
        {
            // Single mode closes every other open scene, leaving Share as the only one.
            SceneManager.LoadScene("Share", LoadSceneMode.Single);

        }

        NormalizeAudioListenersForShareAuthority();
    }

    public void AddScene(SceneName name)
    {
        if (name == SceneName.VTuberStreamingRuntime)
        {
            SceneManager.LoadScene("VTuberStreamingRuntime", LoadSceneMode.Additive);
        }
        if (name == SceneName.VTuberHome)
        {
            SceneManager.LoadScene("VTuberHome", LoadSceneMode.Additive);
        }
        if (name == SceneName.VTuberModelCreate)
        {
            SceneManager.LoadScene("VTuberModelCreate", LoadSceneMode.Additive);
        }
        if (name == SceneName.Share)
        {
            SceneManager.LoadScene("Share", LoadSceneMode.Additive);
        }

        NormalizeAudioListenersForShareAuthority();
    }

    public async UniTask RemoveScene(SceneName name)
    {


        if (name == SceneName.VTuberStreamingRuntime)
        {
            await SceneManager.UnloadSceneAsync("VTuberStreamingRuntime");//当たったものを指定して削除
        }
        if (name == SceneName.VTuberHome)
        {
            await SceneManager.UnloadSceneAsync("VTuberHome");//当たったものを指定して削除
        }
        if (name == SceneName.VTuberModelCreate)
        {
            await SceneManager.UnloadSceneAsync("VTuberModelCreate");//当たったものを指定して削除
        }
        if (name == SceneName.Share)
        {
            await SceneManager.UnloadSceneAsync("Share");//当たったものを指定して削除
        }

        // If Share was the scene removed, IsShareLoaded is false and this pass changes nothing.
        NormalizeAudioListenersForShareAuthority();
    }


    // 現在起ち上がっているシーンの名前を配列で返すメソッド
    public List<string> GetCurrentSceneNames()
    {
        List<string> sceneNames = new List<string>();

        // シーンの数を取得
        int sceneCount = SceneManager.sceneCount;

        // 各シーンの名前を取得して配列に追加
        for (int i = 0; i < sceneCount; i++)
        {
            string sceneName = SceneManager.GetSceneAt(i).name;
            sceneNames.Add(sceneName);
        }

        return sceneNames;
    }

    public bool IsShareLoaded()
    {
        List<string> sceneNames = GetCurrentSceneNames();
        foreach (string name in sceneNames)
        {
            if (name == "Share")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The enum member's name is compared with each open scene name, so the names must match
    /// exactly. For example, SceneName.VTuberHome matches "VTuberHome".
    /// </summary>
    public bool IsLoaded(SceneName sceneName)
    {
        List<string> sceneNames = GetCurrentSceneNames();
        foreach (string name in sceneNames)
        {
            if (name == sceneName.ToString())
            {
                return true;
            }
        }

        return false;
    }

    private void NormalizeAudioListenersForShareAuthority()
    {
        // While Share is not open, listeners are left as they are.
        if (!IsShareLoaded())
        {
            return;
        }

        int sceneCount = SceneManager.sceneCount;
        for (int i = 0; i < sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            if (!scene.IsValid() || !scene.isLoaded)
            {
                continue;
            }

            // Listeners are enabled only inside Share and disabled in every other loaded scene, so
            // Share supplies the single active listener.
            bool shouldEnable = scene.name == "Share";
            GameObject[] rootObjects = scene.GetRootGameObjects();
            for (int rootIndex = 0; rootIndex < rootObjects.Length; rootIndex++)
            {
                // Passing true also collects listeners on inactive objects, so a listener that
                // becomes active later already has the right state.
                AudioListener[] listeners = rootObjects[rootIndex].GetComponentsInChildren<AudioListener>(true);
                for (int listenerIndex = 0; listenerIndex < listeners.Length; listenerIndex++)
                {
                    if (listeners[listenerIndex] == null)
                    {
                        continue;
                    }

                    listeners[listenerIndex].enabled = shouldEnable;
                }
            }
        }
    }
}
