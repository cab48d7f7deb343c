/*
 * Flags with one bit for each answer, A through D.
 */
using System;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

[Flags]
public enum MissionDialogAnswerType
{
	A = 1,
	B = 2,
	C = 4,
	D = 8
}
