// Stand-in for Unity's JNI bridge and the Android side it reaches: UnityPlayer's currentActivity, its
// package manager and application info, and that info's meta-data Bundle. The meta-data and the
// static fields of any other class are tables that the host fills.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        // meta-data name -> value (an int or a string), as the package's manifest would hold it
        public static readonly Dictionary<string, object> metaData = new Dictionary<string, object>();
        protected readonly string _className;

        public AndroidJavaObject(string className)
        {
            _className = className;
        }

        public T Call<T>(string methodName, params object[] args)
        {
            object value;
            switch (_className + "." + methodName)
            {
                case "android.app.Activity.getPackageManager":
                    return (T)(object)new AndroidJavaObject("android.content.pm.PackageManager");
                case "android.content.pm.PackageManager.getApplicationInfo":
                    return (T)(object)new AndroidJavaObject("android.content.pm.ApplicationInfo");
                case "android.os.Bundle.getInt":
                    metaData.TryGetValue((string)args[0], out value);
                    return (T)(object)(value is int ? (int)value : 0);
                case "android.os.Bundle.getString":
                    metaData.TryGetValue((string)args[0], out value);
                    return (T)(object)(value as string);
            }
            throw new Exception(string.Format("java.lang.NoSuchMethodError: {0}.{1}", _className, methodName));
        }

        public T Get<T>(string fieldName)
        {
            if ("android.content.pm.ApplicationInfo" == _className && "metaData" == fieldName)
                return (T)(object)new AndroidJavaObject("android.os.Bundle");
            throw new Exception(string.Format("java.lang.NoSuchFieldError: {0}.{1}", _className, fieldName));
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        // "class.field" -> value, for every class but UnityPlayer
        public static readonly Dictionary<string, object> staticFields = new Dictionary<string, object>();

        public AndroidJavaClass(string className) : base(className)
        {
        }

        public T GetStatic<T>(string fieldName)
        {
            if ("com.unity3d.player.UnityPlayer" == _className && "currentActivity" == fieldName)
                return (T)(object)new AndroidJavaObject("android.app.Activity");
            object value;
            if (!staticFields.TryGetValue(_className + "." + fieldName, out value))
                throw new Exception(string.Format("java.lang.NoSuchFieldError: {0}.{1}", _className, fieldName));
            return (T)value;
        }
    }
}
