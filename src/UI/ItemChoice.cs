/*
 * Plain data for one offered item: texts, locked and golden flags, a factory for its preview model
 * with rotation, an optional bottom label with colour and icon, and a pick callback.
 */
using System;
using UnityEngine;

namespace RoguelikeMode.Roguelike.UI
{
    public class ItemChoice
    {
        public string Label;
        public string Description;
        public bool Locked;
        public bool Golden;
        public Func<GameObject> ModelPrefab;
        public Vector3 ModelEuler;
        public string BottomLabel;
        public Color? BottomLabelColor;
        public Sprite BottomLabelIcon;
        public Color? BottomLabelIconColor;
        public bool BottomLabelIconLeading;
        public Action OnPickStart;
    }
}
