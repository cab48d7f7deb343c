/*
 * Receives the current WobblyHoliday so implementers can apply it.
 */
using UnityEngine;

public interface IHolidayCallback
{
	void ApplyHoliday(WobblyHoliday currentHoliday);
}
