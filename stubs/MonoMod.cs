// A small working replacement for MonoMod's runtime detours (MonoMod is not served here): the
// detour itself is Lib.Harmony's. One prefix runs a method's hooks, the last added outermost,
// each with an orig delegate that runs the next hook or, at the end, the original body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
	public class Hook
	{
		private readonly MethodBase from;
		private readonly Delegate to;

		public Hook(MethodBase from, MethodInfo to)
		{
			this.from = from;
			this.to = to.CreateDelegate(Expression.GetDelegateType(to.GetParameters().Select(parameter => parameter.ParameterType).Append(to.ReturnType).ToArray()));
		}

		public void Apply()
		{
			HookGen.HookEndpointManager.Add(from, to);
		}
	}
}

namespace MonoMod.RuntimeDetour.HookGen
{
	public static class HookEndpointManager
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
		private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

		[ThreadStatic]
		private static MethodBase bypass;

		/// <summary>
		/// From now on every call of the method runs the hook with orig, the instance, then the arguments.
		/// </summary>
		public static void Add(MethodBase method, Delegate hook)
		{
			if (!hooks.TryGetValue(method, out var methodHooks))
			{
				hooks[method] = methodHooks = new List<Delegate>();
				harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
			}
			methodHooks.Add(hook);
		}

		/// <summary>
		/// Takes out the last hook equal to the given one.
		/// </summary>
		public static void Remove(MethodBase method, Delegate hook)
		{
			if (hooks.TryGetValue(method, out var methodHooks))
				methodHooks.RemoveAt(methodHooks.LastIndexOf(hook));
		}

		private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
		{
			if (bypass == __originalMethod || hooks[__originalMethod].Count == 0)
			{
				bypass = null;
				return true;
			}
			var arguments = __originalMethod.IsStatic ? __args : __args.Prepend(__instance).ToArray();
			Call(__originalMethod, hooks[__originalMethod].Count - 1, arguments);
			return false;
		}

		/// <summary>
		/// Runs hook number index with an orig that goes on down the chain; below the first hook, the original body.
		/// </summary>
		private static object Call(MethodBase method, int index, object[] arguments)
		{
			if (index < 0)
			{
				bypass = method;
				return method.IsStatic ? method.Invoke(null, arguments) : method.Invoke(arguments[0], arguments.Skip(1).ToArray());
			}
			var hook = hooks[method][index];
			var orig = Orig(hook.Method.GetParameters()[0].ParameterType, origArguments => Call(method, index - 1, origArguments));
			return hook.DynamicInvoke(arguments.Prepend(orig).ToArray());
		}

		/// <summary>
		/// A delegate of the given type that hands its arguments to call.
		/// </summary>
		private static Delegate Orig(Type type, Func<object[], object> call)
		{
			var invoke = type.GetMethod("Invoke");
			var parameters = invoke.GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
			Expression body = Expression.Invoke(Expression.Constant(call), Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object)))));
			return Expression.Lambda(type, invoke.ReturnType == typeof(void) ? body : Expression.Convert(body, invoke.ReturnType), parameters).Compile();
		}
	}
}
