/*
 * Builds a text menu with one entry per weather option reported by the weather component; choosing
 * an entry asks that component to set that option's weather index for the clicking player.
 */
using System.Collections.Generic;

public class SandboxWeatherMenu : SandboxTextMenu
{
    public SandboxWeatherMenu(WeatherSystemSandboxMenu weatherSystemSandboxMenu, string menuTitle) : base(menuTitle, null)
    {
        List<SandboxMenuItemText> menu = new List<SandboxMenuItemText>();

        // Create menu for all weather menu datas.
        if (weatherSystemSandboxMenu)
        {
            WeatherSystemSandboxMenuData[] weatherMenuDatas = weatherSystemSandboxMenu.GetMenuDatas();
            for (int i = 0; i < weatherMenuDatas.Length; i++)
            {
                WeatherSystemSandboxMenuData menuData = weatherMenuDatas[i];
                menu.Add(new SandboxMenuItemText(menuData.title.GetLocalizedString(), (x) =>
                {
                    // Checked again on click, since the Unity object may be destroyed after the
                    // menu is built.
                    if (weatherSystemSandboxMenu)
                    {
                        weatherSystemSandboxMenu.ClientSetWeatherIndex(x, menuData.weatherIndex);
                    }
                }));
            }
        }

        this.menu = menu.ToArray();
    }
}
