/*
 * A ScriptableObject asset holding readme content: style sheets for common, dark and light use, an
 * icon, a title, and ordered sections.
 */
using System;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class Readme : ScriptableObject
{
    public StyleSheet commonStyle;
    public StyleSheet darkStyle;
    public StyleSheet lightStyle;
    public Texture2D icon;
    public string title;

    public Section[] sections;

    [Serializable]
    public class Section
    {
        /// <summary>
        /// Each section pairs heading and body text with link text and a URL.
        /// </summary>
        public string heading, text, linkText, url;
    }
}
