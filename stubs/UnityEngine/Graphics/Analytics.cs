// Stand-in for Unity Analytics: each event is logged with its parameters (Debug.Log); nothing is ever sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Analytics
{
	public enum AnalyticsResult
	{
		Ok = 0,
		NotInitialized = 1,
		AnalyticsDisabled = 2,
		TooManyItems = 3,
		SizeLimitReached = 4,
		TooManyRequests = 5,
		InvalidData = 6,
		UnsupportedPlatform = 7
	}

	public static class Analytics
	{
		public static bool enabled { get; set; } = true;
	}

	public static class AnalyticsEvent
	{
		static AnalyticsResult Log(string eventName, IDictionary<string, object> eventData, params (string key, object value)[] standard)
		{
			if (!Analytics.enabled)
				return AnalyticsResult.AnalyticsDisabled;
			var parts = standard.Where(p => p.value != null).Select(p => p.key + "=" + Text(p.value));
			if (eventData != null)
				parts = parts.Concat(eventData.Select(p => p.Key + "=" + Text(p.Value)));
			var list = string.Join(", ", parts);
			Debug.Log("Analytics event " + eventName + (list.Length > 0 ? " {" + list + "}" : ""));
			// While enabled, every event is accepted with no check on its name, item count or
			// size, so this stub returns only Ok or AnalyticsDisabled, never the other results
			// Unity can report.
			return AnalyticsResult.Ok;
		}

		static string Text(object value)
		{
			return value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public static AnalyticsResult Custom(string eventName, IDictionary<string, object> eventData = null)
		{
			return Log(eventName, eventData);
		}

		public static AnalyticsResult GameStart(IDictionary<string, object> eventData = null)
		{
			return Log("game_start", eventData);
		}

		public static AnalyticsResult FirstInteraction(string actionId = null, IDictionary<string, object> eventData = null)
		{
			return Log("first_interaction", eventData, ("action_id", actionId));
		}

		public static AnalyticsResult TutorialStart(string tutorialId = null, IDictionary<string, object> eventData = null)
		{
			return Log("tutorial_start", eventData, ("tutorial_id", tutorialId));
		}

		public static AnalyticsResult TutorialComplete(string tutorialId = null, IDictionary<string, object> eventData = null)
		{
			return Log("tutorial_complete", eventData, ("tutorial_id", tutorialId));
		}
	}

	public class DataPrivacy
	{
		/// <summary>The stand-in has no privacy service to ask; it answers with Unity's public policy page.</summary>
		public static void FetchPrivacyUrl(Action<string> success, Action<string> failure = null)
		{
			success?.Invoke("https://unity3d.com/legal/privacy-policy");
		}
	}
}
