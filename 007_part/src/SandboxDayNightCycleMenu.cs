/*
 * Builds a text menu with one entry per preset of a DayNightCycleSandboxMenu. Choosing an entry
 * asks the server to set that preset's time for the player who chose it, but only if the source
 * component still exists.
 */
using System.Collections.Generic;
using UnityEngine;

public class SandboxDayNightCycleMenu : SandboxTextMenu
{

    public SandboxDayNightCycleMenu(DayNightCycleSandboxMenu dayNightCycleSandbox, string menuTitle) : base(menuTitle, null)
    {
        List<SandboxMenuItemText> menu = new List<SandboxMenuItemText>();
        DayNightCycleSandboxMenuData[] menudatas = dayNightCycleSandbox.GetMenuDatas();
        for (int i=0;i< menudatas.Length; i++)
        {
            DayNightCycleSandboxMenuData menuData = menudatas[i];
            menu.Add(new SandboxMenuItemText(menuData.title.GetLocalizedString(), (x) =>
            {
                if(dayNightCycleSandbox)
                {
                    dayNightCycleSandbox.ClientSetTimeOfDay(x, menuData.timeOfDay);
                }
            }));
        }

        this.menu = menu.ToArray();
    }
}
