// Stand-in for Visual Studio's automation objects: one proxy type answers, by name, the members
// of Visual Studio's interop interfaces that the add-in calls; any other member throws.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
    public class Automation : RealProxy, IRemotingTypeInfo
    {
        readonly Dictionary<string, Func<object[], object>> members;

        Automation(Dictionary<string, Func<object[], object>> members) : base(typeof(MarshalByRefObject))
        {
            this.members = members;
        }

        /// <summary>An object that casts to any interface; its members write their out arguments into the array.</summary>
        public static object Create(Dictionary<string, Func<object[], object>> members)
        {
            return new Automation(members).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            Func<object[], object> member;
            if (!members.TryGetValue(call.MethodName, out member))
                return new ReturnMessage(new NotImplementedException(call.MethodName), call);
            object[] args = call.Args;
            object result = member(args);
            return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }
    }
}
