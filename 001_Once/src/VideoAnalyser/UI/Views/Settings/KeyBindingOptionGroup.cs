/*
 * Groups key binding configurations under a display name. Equals treats two groups as equal when
 * their lists have the same count and every configuration in the other group has an equal entry
 * here, in any order.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.Views.Settings;

public class KeyBindingOptionGroup : ViewModelBase
{

	public string DisplayName { get; set; }

	public List<KeyBindingConfiguration> Configurations { get; set; }

	public override bool Equals(object obj)
	{
		bool isEqual = false;
		if (obj != null && obj is KeyBindingOptionGroup)
		{
			var comparedGroup = (KeyBindingOptionGroup)obj;
			isEqual = this.Configurations.Count == comparedGroup.Configurations.Count;
			if (isEqual)
			{
				foreach (var configuration in comparedGroup.Configurations)
				{
					// Only membership is checked, so the number of times an entry appears in
					// either list is not compared.
					isEqual = this.Configurations.Any(x => x.Equals(configuration));

					if (!isEqual)
						break;
				}
			}

		}

		return isEqual;
	}
}
