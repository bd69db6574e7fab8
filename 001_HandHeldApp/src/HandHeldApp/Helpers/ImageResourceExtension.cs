using System;
using System.IO;
using RaltaVik._Xamarin;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace HandHeldApp.Helpers
{
	[ContentProperty(nameof(Source))]
	public class ImageResourceExtension : IMarkupExtension
	{
		public string Source { get; set; }

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			// A markup use with no Source yields no image rather than an error.
			if (Source == null)
			{
				return null;
			}

			MemoryStream ms = new();
			
			
			// The whole asset is read into memory once, when the markup is evaluated, not each
			// time the image loads.
			XamarinHelpers.GetAssetStream(Source).CopyTo(ms);

			// Each stream request gets a fresh stream over the same bytes.
			return ImageSource.FromStream(() =>
			{
				return new MemoryStream(ms.ToArray()); // Make a copy of the memorystream and return it. Stream gets closed for some unknown reason after first use.
			});
		}
	}
}
