/*
 * On macOS, replaces the Sdl PollEvent field through ReflectionPatcher with an expression that
 * first calls the original poll. It then rewrites the key symbol of letter-key events whose symbol
 * is outside ASCII, and returns the original result unchanged. Failure to patch is caught and
 * logged, and polling stays as it was.
 */
using Microsoft.Xna.Framework.Input;
using System.Linq.Expressions;

namespace Canvas;

/// <summary>
/// 한글 자판에서 SDL_Keysym.Sym이 "ㅂ" 같은 비ASCII 문자로 와서 단축키를 놓치는 문제 대응:
/// 키 눌림/뗌 이벤트이면서 SDL_SCANCODE_A~Z(물리 키)이고 Sym이 128 이상이면
/// Sym을 scancode+93 (a=97…z=122)으로 바꾼다.
/// </summary>
internal static class KeyLayoutPatch
{
	public static void Install()
	{
		if (!OperatingSystem.IsMacOS()) return;
		try
		{
			ReflectionPatcher.ReplaceStaticField("Sdl", "PollEvent",
				(original, parameters) =>
				{
					var ev = parameters[0];
					var keyField = ReflectionPatcher.GetInstanceField(ev.Type, "Key");
					var keysymField = ReflectionPatcher.GetInstanceField(keyField.FieldType, "Keysym");
					var keysym = Expression.Field(Expression.Field(ev, keyField), keysymField);
					var scancode = Expression.Field(keysym, ReflectionPatcher.GetInstanceField(keysymField.FieldType, "Scancode"));
					var sym = Expression.Field(keysym, ReflectionPatcher.GetInstanceField(keysymField.FieldType, "Sym"));
					// The event type field is converted to int so it can be compared with the
					// integer constants below.
					var type = Expression.Convert(Expression.Field(ev, ReflectionPatcher.GetInstanceField(ev.Type, "Type")), typeof(int));
					var result = Expression.Variable(typeof(int), "ret");
					var isKeyEvent = Expression.OrElse(
						Expression.Equal(type, Expression.Constant(768)),
						Expression.Equal(type, Expression.Constant(769)));
					var isLetter = Expression.AndAlso(
						Expression.GreaterThanOrEqual(scancode, Expression.Constant(4)),
						Expression.LessThanOrEqual(scancode, Expression.Constant(29)));
					var isNonAscii = Expression.GreaterThanOrEqual(sym, Expression.Constant(128));
					// The original call runs first so the event is filled before it is inspected.
					// For example, a letter key with scancode 5 and a non-ASCII symbol ends up
					// with symbol 98.
					return Expression.Block(
						new[] { result },
						Expression.Assign(result, original(new Expression[] { ev })),
						Expression.IfThen(
							Expression.AndAlso(isKeyEvent, Expression.AndAlso(isLetter, isNonAscii)),
							Expression.Assign(sym, Expression.Add(Expression.Constant(93), scancode))),
						result);
				});
			Console.WriteLine("[keys] 한글 자판 문자키 보정 적용 — 스캔코드 기준 단축키");
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[keys] 자판 보정 후킹 실패 — 한글 자판에선 문자 단축키 없음: {ex.Message}");
		}
	}
}
