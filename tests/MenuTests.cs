using UnityEngine;
using Xunit;

public class MenuTests : Harness
{
    [Fact]
    public void BootShowsTheMainMenu()
    {
        Assert.Equal(Game.St.Menu, G.state);
        Assert.NotNull(TextOf("Светлая, 14"));
        Assert.Equal(GameUI.ColSel, TextOf("Играть").color);
        Assert.Equal(GameUI.ColNormal, TextOf("Настройки").color);
        Assert.Equal(GameUI.ColNormal, TextOf("Выйти из игры").color);
    }
}
