/*
 * Common base for the UI bundle models; it adds nothing to ViewModelBase.
 */
using BrireNex.Core.Classes;
using BrireNex.Core.Types;
using BrireNex.ViewModels;
using BrireNex.Commands;

namespace BrireNex.Models
{
	public class UiBundleBase : ViewModelBase
	{
	}
}
