/*
 * An invisible widget that calls Base.AppEvent(AppName, MyEvent, Data) when a KeyDown event with
 * On set carries Data equal to TriggerKey. It never consumes the event.
 */
using System;

namespace XUL
{
	public class XULKey : XULWidget
	{
		string Data = "";
		string AppName = "";
		int MyEvent = 0;
		uint TriggerKey = 0; 
	
		public override bool SetParameter(string Name, string Value)
		{
			if (Name == "appname")
			{
				AppName = Value;
				if (AppName == "default") AppName = Base.DefaultAppName;
				return true;
			}
			if (Name == "key")
			{
				// Throws on text that is not an unsigned integer, including negative numbers.
				TriggerKey = Convert.ToUInt32(Value);
				return true;
			}
			if (Name == "eventid")
			{
				MyEvent = Convert.ToInt32(Value);
				return true;
			}
			if (Name == "data")
			{
				Data = Value;
				return true;
			}
			return base.SetParameter(Name, Value);
		}
		
		public override bool Trigger(uint Event, CXULEventData EventData)
		{
			if (Event != XULEventType.KeyDown) return false;
			if (EventData.On && EventData.Data == TriggerKey)
			{
				Base.AppEvent(AppName, MyEvent, Data);
			}
			return false;
		}
		
	    public override void LoadContent() 
	    {
	    }
		
	}
}
