/*
 * Reports a present count and fills a list supplied by the caller with present GUID strings.
 */
using System.Collections.Generic;
using UnityEngine;

public interface IPresentCount
{
	int GetPresentCount();

	void GetPresentGUIDs(List<string> guids);

	GameObject GetGameObject();
}
