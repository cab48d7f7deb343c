/*
 * One entry in the mod list. It shows a mod's title, description and preview icon, and raises
 * onOptionClicked with its mod id when its button is pressed. The URL overload first applies the
 * id and texts through the texture overload with no texture. It then downloads the icon in a
 * coroutine with UnityWebRequestTexture and applies it only on success. Any download still running
 * is stopped before new data is applied, so a late response cannot overwrite a newer icon.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;

[DisallowMultipleComponent]
public class UIPlayerBasedModMachineOption : UIElement
{
    internal delegate void ModMachineOptionClicked(UIPlayerBasedModMachineOption option, string modid);

    internal event ModMachineOptionClicked onOptionClicked;

    [SerializeField] private RawImage iconImage = default;
    [SerializeField] private TextMeshProUGUI titleText = default;
    [SerializeField] private TextMeshProUGUI descriptionText = default;
    [SerializeField] private Button button = default;

    private string modid;
    private Coroutine downloadIconCoroutine;

    protected override void Awake()
    {
        base.Awake();

        if (button)
        {
            button.onClick.AddListener(OnButtonClicked);
        }
    }

    private void OnButtonClicked()
    {
        // The null-conditional call means a click with no subscriber does nothing.
        onOptionClicked?.Invoke(this, modid);
    }

    IEnumerator DownloadImage(string url)
    {
        UnityWebRequest www = UnityWebRequestTexture.GetTexture(url);
        // Yielding the request suspends the coroutine until the download finishes or fails.
        yield return www.SendWebRequest();

        // A failure is only logged, and the icon keeps whatever texture it already had.
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(www.error);
        }
        else
        {
            Texture texture = ((DownloadHandlerTexture)www.downloadHandler).texture;
            if (iconImage && texture)
            {
                iconImage.texture = texture;
            }
        }

        // Marks that no download is in progress.
        downloadIconCoroutine = null;
    }

    public void Set(string modid, string iconTextureUrl, string title, string description)
    {
        // The cast selects the texture overload. A null texture leaves the current icon as it is
        // while the id, title and description are updated.
        Set(modid, (Texture)null, title, description);

        if(downloadIconCoroutine != null)
        {
            StopCoroutine(downloadIconCoroutine);
        }

        // Both checks must pass, so a null or empty URL never starts a download.
        if (System.Uri.IsWellFormedUriString(iconTextureUrl, System.UriKind.RelativeOrAbsolute) && !string.IsNullOrEmpty(iconTextureUrl))
        {
            downloadIconCoroutine = StartCoroutine(DownloadImage(iconTextureUrl));
        }
    }

    public void Set(string modid, Texture iconTexture, string title, string description)
    {
        // Stops a download that is still running so it cannot replace the icon set here.
        if (downloadIconCoroutine != null)
        {
            StopCoroutine(downloadIconCoroutine);
        }

        this.modid = modid;

        if (iconImage && iconTexture)
        {
            iconImage.texture = iconTexture;
        }

        if (descriptionText)
        {
            descriptionText.text = description;
        }

        if (titleText)
        {
            titleText.text = title;
        }
    }

    public Button GetButton()
    {
        return button;
    }
}
