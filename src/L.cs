/*
 * Holds one global language flag and returns the Chinese or English text of each pair; Apply sets
 * the flag that every later T call reads.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MandrakeKing
{
    /// <summary>文本静态工具 - 支持简体中文 / 英文切换</summary>
    internal static class L
    {
        public static bool English;

        public static string T(string chinese, string english)
        {
            return English ? english : chinese;
        }

        public static void Apply(bool english)
        {
            English = english;
        }
    }

}
