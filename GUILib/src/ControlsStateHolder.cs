/*
 * Snapshots one named property of given controls through reflection and later reports which of
 * those controls now hold a different value. SaveState must run first: the map it fills, keyed by
 * control and property name, is what GetChangedControls compares against, and controls never saved
 * are not reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Controls;


namespace GUILib
{
	public class ControlsStateHolder
	{
		/// <summary>
		/// Dictionary key pairing a control with a property name; two keys match when the controls
		/// are Equal and the names match ordinally, so one control can hold separate snapshots for
		/// several properties.
		/// </summary>
		[DebuggerDisplay("Control={__Control.Name}, Property={__PropertyName}")]
		internal class ControlWithPropertyName
		{

			readonly Control __Control;
			readonly string __PropertyName;


			internal ControlWithPropertyName(Control control, string propertyName)
			{
				this.__Control       = control;
				this.__PropertyName  = propertyName;
			}

			public Control Control
			{ 
				get { return __Control; } 
			}

			public string PropertyName
			{ 
				get { return __PropertyName; } 
			}

			public override bool Equals(object obj)
			{
				if(!(obj is ControlWithPropertyName))
					return false;
				ControlWithPropertyName other = (ControlWithPropertyName)obj;
				return this.__Control.Equals(other.Control) && this.__PropertyName == other.PropertyName;
			}
            
            public override int GetHashCode()
            {
				int hash = 27;
				hash = (13 * hash) + __Control.GetHashCode();
				hash = (13 * hash) + __PropertyName.GetHashCode();
                return hash;
            }
		}

		Dictionary<ControlWithPropertyName, object> __ControlToStateMap;

		public ControlsStateHolder()
		{
			this.__ControlToStateMap = new Dictionary<ControlWithPropertyName, object>();
		}

		public void SaveState(string propertyName, params Control[] controls)
		{
			if(String.IsNullOrEmpty(propertyName))
				throw new ArgumentException(null, "propertyName");
			if(controls == null)
				throw new ArgumentNullException("controls");

			// Controls whose type has no public property of that name are skipped silently, and
			// saving again for the same pair replaces the earlier snapshot.
			foreach(Control c in controls)
			{
				PropertyInfo pinfo = c.GetType().GetProperty(propertyName);
				if(pinfo == null)
					continue;

                ControlWithPropertyName cwpname = new ControlWithPropertyName(c, propertyName);
                if (__ControlToStateMap.ContainsKey(cwpname))
                    __ControlToStateMap.Remove(cwpname);

				object value = pinfo.GetValue(c, null);
                __ControlToStateMap.Add(cwpname, value);
            
            }
		}

		public List<Control> GetChangedControls(string propertyName, params Control[] controls)
		{
			if(String.IsNullOrEmpty(propertyName))
				throw new ArgumentException(null, "propertyName");
			if(controls == null)
				throw new ArgumentNullException("controls");

			List<Control> changed = new List<Control>();
			foreach(Control c in controls)
			{
				PropertyInfo pinfo = c.GetType().GetProperty(propertyName);
				if(pinfo == null)
					continue;
				ControlWithPropertyName cpname = new ControlWithPropertyName(c, propertyName);
				if(__ControlToStateMap.ContainsKey(cpname))
				{
					object oldValue     = __ControlToStateMap[cpname];
					object currentValue = pinfo.GetValue(c, null);
					// A null snapshot counts as changed only when the current value is non-null;
					// otherwise the saved object's Equals decides, so a property returning the
					// same object instance is never reported even if that object was altered.
					if((oldValue == null && currentValue != null) || (oldValue != null && !oldValue.Equals(currentValue)))
						changed.Add(c);
				}
			}
			return changed;
		}
	}
}
