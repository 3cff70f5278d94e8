/*
 * Swaps a static delegate field in the game engine assembly for a compiled lambda of the same
 * delegate type, whose body is built by the caller and can call the delegate the field held
 * before.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace Canvas;

// 게임 엔진 어셈블리의 정적 델리게이트 필드를 감싼 새 델리게이트로 바꿔 끼운다.
internal static class ReflectionPatcher
{
    internal static Assembly GetGameAssembly => typeof(Game).Assembly;

    // buildBody는 원래 델리게이트를 부르는 식을 만드는 함수와 매개변수를 받아 새 본문을 돌려준다
    internal static void ReplaceStaticField(string typeName, string fieldName,
        Func<Func<Expression[], Expression>, ParameterExpression[], Expression> buildBody)
    {
        // A missing type, a missing field or an empty field each throws before SetValue, so a
        // failed patch leaves the field untouched.
        var targetField = GetGameAssembly.GetType(typeName, true)!
            .GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(typeName, fieldName);
        var currentDelegate = (Delegate?)targetField.GetValue(null)
            ?? throw new InvalidOperationException(typeName + "." + fieldName + " 가 비어 있다");
        // Creates one parameter per parameter of the field type's Invoke signature; unnamed
        // parameters are named by position as a0, a1 and so on.
        var parameters = targetField.FieldType.GetMethod("Invoke")!.GetParameters()
            .Select((parameter, index) => Expression.Parameter(parameter.ParameterType, parameter.Name ?? $"a{index}"))
            .ToArray();
        // The old delegate is captured as a constant, so the new lambda keeps calling that
        // instance even after the field is overwritten; buildBody decides whether and with which
        // arguments to call it.
        Func<Expression[], Expression> buildInvocation = arguments =>
            Expression.Invoke(Expression.Constant(currentDelegate, targetField.FieldType), arguments);
        targetField.SetValue(null,
            Expression.Lambda(targetField.FieldType, buildBody(buildInvocation, parameters), parameters).Compile());
    }

    internal static FieldInfo GetInstanceField(Type type, string fieldName)
    {
        return type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(type.FullName, fieldName);
    }
}
