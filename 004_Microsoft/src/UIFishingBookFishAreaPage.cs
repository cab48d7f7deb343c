/*
 * Fills one fishing book page. SetFishArea shows the area header with its icon and title, or hides
 * the header when given null, and CreateUI instantiates entries under the page's content list.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Localization.Components;


public class UIFishingBookFishAreaPage : MonoBehaviour
{
	[SerializeField] Transform fishAreaTransform;
	[SerializeField] Image fishAreaImage;
	[SerializeField] TextMeshProUGUI fishAreaTitle;
	[SerializeField] Transform fishTypesContent;

    public void SetFishArea(FishAreaScriptableObject fishAreaScriptableObject) {
		if (fishAreaTransform) {
			// Unity objects convert to bool, so the header is active only for a live area; on null
			// the image and title keep their old values.
			fishAreaTransform.gameObject.SetActive(fishAreaScriptableObject);
		}

		if (fishAreaScriptableObject) {
			if (fishAreaImage) {
				fishAreaImage.sprite = fishAreaScriptableObject.GetAreaIcon();
			}
			if (fishAreaTitle) {
				fishAreaTitle.text = fishAreaScriptableObject.GetTitleText();
			}
		}		
	}

	public GameObject CreateUI(GameObject prefab) {
		return GameObject.Instantiate(prefab, fishTypesContent, false);
	}
}
