using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Logger = BepInEx.Logging.Logger;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;

namespace CoordCheckUnlock
{
    // Struct to hold defaults for a visual effect type
    [System.Serializable]
    public struct EffectDefaults
    {
        public float Scale;
        /// <summary>
        /// Offset added to the effect's vertical placement, kept apart from Z so height and draw
        /// depth can be set independently.
        /// </summary>
        public float YOffset;
        public float Z;
        public string SortingLayer;
        public int SortingOrder;
    }

    // Struct to define a single spot
    [System.Serializable]
    public struct Spot
    {
        public string Scene;
        public Vector2 Pos;
        /// <summary>
        /// Distance from Pos within which the spot counts as reached.
        /// </summary>
        public float Radius;
        /// <summary>
        /// Key the progress is recorded under, so a reached spot stays unlocked.
        /// </summary>
        public string SaveKey;
        public string ToolInternal;
        public bool ShowPopup;
        public string CustomPopupTitle;
        public string CustomPopupBody;

        // Action Invocation
        public string InvokeType;         // Assembly-Qualified Name of the target type
        public string InvokeMethod;       // Method to call
        public bool InvokeIsInstance;     // Is the method an instance method?
        /// <summary>
        /// When true, the call receives ToolInternal as its argument.
        /// </summary>
        public bool InvokePassInternalName;

        // Visual Effects of Read Coordinates
        public string FxName;
        public float  FxScale;
        public float  FxYOffset;
        /// <summary>
        /// Hue shift for the effect's colour.
        /// </summary>
        public float  FxHue;
    }

}
