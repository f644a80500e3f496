/*
 * A minimal update window drawn with immediate-mode GUI: the setters only store the status text,
 * the progress, a one-button alert and a store url, and OnGUI redraws all of them every frame.
 */
using System;
using System.Collections;
using UnityEngine;

//热更窗口
public class WndHotUpdate : MonoBehaviour
{
    public static WndHotUpdate Instance;
    private string _txt = "";
    private float _progress = 0f;
    private string _alertTxt = null;
    private Action _onAlertConfirmed = null;
    private string _forceUpdateUrl = null;

    void Awake()
    {
        Instance = this;
    }

    public void SetTxt(string txt)
    {
        _txt = txt;
    }

    public void SetProgress(float progress, Action callback)
    {
        _progress = progress;
        // With no callback nothing is scheduled; with one, it runs later from a coroutine, never
        // inside this call.
        if (null != callback)
            StartCoroutine(CallWhenShown(callback));
    }

    IEnumerator CallWhenShown(Action callback)
    {
        yield return null;//等进度显示
        callback();
    }

    public void ShowSingleAlert(string txt, Action callback)
    {
        _alertTxt = txt;
        _onAlertConfirmed = callback;
    }

    public void ShowForceUpdateTip(string url)
    {
        _forceUpdateUrl = url;
    }

    public void Dispose()
    {
        // Instance is cleared so the static no longer points at the destroyed window.
        Destroy(this);
        Instance = null;
    }

    void OnGUI()
    {
        GUI.Label(new Rect(20, 20, 600, 30), _txt);
        // The fraction is multiplied by 100 and truncated, so 0.999 shows as 99%.
        GUI.Label(new Rect(20, 60, 600, 30), string.Format("{0}%", (int)(_progress * 100)));
        if (null != _alertTxt)
        {
            GUI.Label(new Rect(20, 100, 600, 60), _alertTxt);
            if (GUI.Button(new Rect(20, 170, 160, 40), "確定"))
            {
                _alertTxt = null;//按下即关闭
                // The alert is cleared before its callback runs, so a callback that shows a new
                // alert keeps it on screen.
                if (null != _onAlertConfirmed)
                    _onAlertConfirmed();
            }
        }
        if (null != _forceUpdateUrl && GUI.Button(new Rect(20, 100, 160, 40), "前往更新"))
            Application.OpenURL(_forceUpdateUrl);
    }
}
