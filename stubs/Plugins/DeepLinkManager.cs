// Stand-in for ImaginationOverflow.UniversalDeepLinking: a URL argument (scheme://...) on the command line activates a link once.
using System;
using System.Linq;
using UnityEngine;

namespace ImaginationOverflow.UniversalDeepLinking
{
	public class LinkActivation
	{
		public string Uri { get; private set; }

		public LinkActivation(string uri)
		{
			Uri = uri;
		}
	}

	public delegate void LinkActivationHandler(LinkActivation s);

	public class LinkProviderFactory
	{
		/// <summary>The program the registered URL scheme starts.</summary>
		public static string DeferredExePath;
	}

	public class DeepLinkManager
	{
		static DeepLinkManager instance;
		LinkActivationHandler handlers;
		bool delivered;

		static DeepLinkManager()
		{
			Host.Resetting += () => instance = null;
		}

		public static DeepLinkManager Instance
		{
			get { return instance ?? (instance = new DeepLinkManager()); }
		}

		/// <summary>The command line's link is raised to the first handler that subscribes.</summary>
		public event LinkActivationHandler LinkActivated
		{
			add
			{
				handlers += value;
				if (delivered)
					return;
				var url = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => a.Contains("://"));
				if (url == null)
					return;
				delivered = true;
				value(new LinkActivation(url));
			}
			remove
			{
				handlers -= value;
			}
		}
	}
}
