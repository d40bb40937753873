/*
 * Logs the active scene name and the hero's position, to two decimals, on each frame the P key
 * goes down, and does nothing while no hero exists.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

[BepInPlugin("com.calretec.coordprobe", "Coord Probe", "1.0.0")]
public class CoordProbe : BaseUnityPlugin
{
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.P))
        {
            var hero = HeroController.instance;
            if (!hero) return;

            var p = hero.transform.position;
            string scene = SceneManager.GetActiveScene().name;

            Logger.LogInfo($"[CoordProbe] Scene='{scene}', Position=({p.x:F2}, {p.y:F2})");
        }
    }
}
