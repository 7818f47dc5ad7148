using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void F8OpensTheMenuWindow()
    {
        EngineHost.Reset();
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        Photon.Pun.PhotonNetwork.HostCreateRoom("Lobby", 6, 1, "76561190000000001", "Host");
        var go = new GameObject("BepInEx_Manager");
        go.AddComponent<CalleNo.HostMenu>();
        EngineHost.Frames(3);
        Input.HostTap(KeyCode.F8);
        EngineHost.Frames(2);
        System.Console.WriteLine(GUIHost.ScreenText());
        Assert.True(GUIHost.Shows("by Bravinex"));
    }
}
