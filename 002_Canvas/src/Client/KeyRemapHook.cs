/*
 * InstallKeyRemap passes BuildRemapExpression to U.A and logs whether that call threw.
 * BuildRemapExpression returns an expression tree that calls callOriginal with the event, stores
 * its int result, rewrites the key symbol when the condition holds, and yields the stored result.
 * The event's fields are located through U.A by the names Key, Keysym, Scancode, Sym and Type.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Client;

/// <summary>
/// macOS only: wraps the SDL event poll so that letter keys pressed on a non-Latin layout report
/// the Latin letter of their scancode, keeping single-letter shortcuts working.
/// </summary>
internal static class KeyRemapHook
{
    public static void InstallKeyRemap()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }
        try
        {
            U.A("Sdl", "PollEvent", BuildRemapExpression);
            Console.WriteLine("[keys] 한글 자판 문자키 보정 적용 — 스캔코드 기준 단축키");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[keys] 자판 보정 후킹 실패 — 한글 자판에선 문자 단축키 없음: " + ex.Message);
        }
    }

    private static Expression BuildRemapExpression(Func<Expression[], Expression> callOriginal, ParameterExpression[] parameters)
    {
        ParameterExpression evt = parameters[0];
        FieldInfo keyField = U.A(evt.Type, "Key");
        FieldInfo keysymField = U.A(keyField.FieldType, "Keysym");
        MemberExpression keysym = Expression.Field(Expression.Field(evt, keyField), keysymField);
        MemberExpression scancode = Expression.Field(keysym, U.A(keysymField.FieldType, "Scancode"));
        MemberExpression sym = Expression.Field(keysym, U.A(keysymField.FieldType, "Sym"));
        // Converted to int so it compares with the int constants whatever the field's declared
        // type.
        UnaryExpression eventType = Expression.Convert(Expression.Field(evt, U.A(evt.Type, "Type")), typeof(int));
        ParameterExpression result = Expression.Variable(typeof(int), "ret");
        // 768 = key down, 769 = key up
        BinaryExpression isKeyEvent = Expression.OrElse(Expression.Equal(eventType, Expression.Constant(768)), Expression.Equal(eventType, Expression.Constant(769)));
        // scancodes 4..29 are the letters A..Z
        BinaryExpression isLetterScancode = Expression.AndAlso(Expression.GreaterThanOrEqual(scancode, Expression.Constant(4)), Expression.LessThanOrEqual(scancode, Expression.Constant(29)));
        // Keys whose symbol is already ASCII are left untouched.
        BinaryExpression isNonAsciiSym = Expression.GreaterThanOrEqual(sym, Expression.Constant(128));
        // Rewrites sym to 93 + scancode, so scancode 4 gives 97, ASCII 'a', and 29 gives 122, 'z';
        // the original call runs first and its result is returned unchanged.
        return Expression.Block(new ParameterExpression[] { result }, Expression.Assign(result, callOriginal(new Expression[] { evt })), Expression.IfThen(Expression.AndAlso(isKeyEvent, Expression.AndAlso(isLetterScancode, isNonAsciiSym)), Expression.Assign(sym, Expression.Add(Expression.Constant(93), scancode))), result);
    }
}
