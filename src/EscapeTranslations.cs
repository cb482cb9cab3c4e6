/*
 * Supplies the localized strings for the escape prompt, chosen by the game's current language with
 * English as the fallback. It also sets text direction, deferring to the game's right-to-left
 * enforcer when one exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using ArabicSupport;
using HarmonyLib;
using UnityEngine;
using TMPro;
using Object=UnityEngine.Object;
namespace MimesisEscape {
 /// <summary>
 /// Holds six display strings for one language.
 /// </summary>
 internal sealed class EscapeText {
  /// <summary>
  /// Conflict carries a {0} placeholder for composite formatting; Seconds is the unit suffix.
  /// </summary>
  internal readonly string Title,Prompt,Conflict,Error,Hud,Seconds;
  internal EscapeText(string title,string prompt,string conflict,string error,string hud,string seconds){Title=title;Prompt=prompt;Conflict=conflict;Error=error;Hud=hud;Seconds=seconds;}
 }
 /// <summary>
 /// Maps language codes to their prompt texts.
 /// </summary>
 internal static class EscapeTranslations {
  /// <summary>
  /// Keys compare case-insensitively, so "EN" and "en" resolve to the same entry; the "en" entry
  /// must exist because Get falls back to it.
  /// </summary>
  static readonly Dictionary<string,EscapeText> Texts=new Dictionary<string,EscapeText>(StringComparer.OrdinalIgnoreCase){["en"]=new EscapeText("Escape (QTE)","Press a key (Esc to cancel)","{0} is in use — choose another or Esc","Could not save — try again","Escape","s"),["ko"]=new EscapeText("탈출 (QTE)","키를 누르세요 (Esc: 취소)","{0} 사용 중 — 다른 키 또는 Esc","저장 실패 — 다시 선택하세요","탈출","초"),["es"]=new EscapeText("Liberarse (QTE)","Pulsa una tecla (Esc: cancelar)","{0} en uso — otra tecla o Esc","Error al guardar — inténtalo de nuevo","Liberarse","s"),["ja"]=new EscapeText("脱出 (QTE)","キーを押す（Esc：キャンセル）","{0} は使用中 — 別のキーか Esc","保存失敗 — もう一度選択","脱出","秒"),["fr"]=new EscapeText("Libération (QTE)","Appuyez sur une touche (Échap : annuler)","{0} utilisée — autre touche ou Échap","Échec de l’enregistrement — réessayez","Libération","s"),["de"]=new EscapeText("Befreiung (QTE)","Taste drücken (Esc: Abbrechen)","{0} belegt — andere Taste oder Esc","Speichern fehlgeschlagen — erneut wählen","Befreiung","s"),["zh_cn"]=new EscapeText("挣脱（QTE）","按下按键（Esc 取消）","{0} 已占用 — 换一个键或按 Esc","保存失败 — 请重新选择","挣脱","秒"),["zh_tw"]=new EscapeText("掙脫（QTE）","按下按鍵（Esc 取消）","{0} 已被使用 — 換一個鍵或按 Esc","儲存失敗 — 請重新選擇","掙脫","秒"),["pt_br"]=new EscapeText("Libertar-se (QTE)","Pressione uma tecla (Esc: cancelar)","{0} em uso — outra tecla ou Esc","Falha ao salvar — tente novamente","Libertar-se","s"),["it"]=new EscapeText("Liberazione (QTE)","Premi un tasto (Esc: annulla)","{0} occupato — altro tasto o Esc","Salvataggio fallito — riprova","Liberazione","s"),["ru"]=new EscapeText("Освобождение (QTE)","Нажмите клавишу (Esc — отмена)","{0} занята — другая клавиша или Esc","Ошибка сохранения — повторите выбор","Освобождение","с"),["uk"]=new EscapeText("Звільнення (QTE)","Натисніть клавішу (Esc — скасувати)","{0} зайнята — інша клавіша або Esc","Помилка збереження — оберіть знову","Звільнення","с"),["vi"]=new EscapeText("Thoát (QTE)","Nhấn phím (Esc để hủy)","{0} đã dùng — chọn phím khác hoặc Esc","Không thể lưu — hãy chọn lại","Thoát","giây"),["th"]=new EscapeText("หลบหนี (QTE)","กดปุ่ม (Esc เพื่อยกเลิก)","{0} ถูกใช้แล้ว — เลือกปุ่มอื่นหรือ Esc","บันทึกไม่สำเร็จ — เลือกอีกครั้ง","หลบหนี","วิ"),["tr"]=new EscapeText("Kurtulma (QTE)","Bir tuşa basın (Esc: iptal)","{0} kullanımda — başka tuş veya Esc","Kaydedilemedi — yeniden seçin","Kurtulma","sn"),["pl"]=new EscapeText("Uwolnienie (QTE)","Naciśnij klawisz (Esc: anuluj)","{0} zajęty — inny klawisz lub Esc","Nie udało się zapisać — wybierz ponownie","Uwolnienie","s"),["ar"]=new EscapeText("التحرر (QTE)","اضغط مفتاحًا (Esc للإلغاء)","{0} مستخدم — اختر مفتاحًا آخر أو Esc","تعذر الحفظ — حاول مجددًا","التحرر","ث"),["da"]=new EscapeText("Slip fri (QTE)","Tryk på en tast (Esc: annuller)","{0} bruges — vælg en anden tast eller Esc","Kunne ikke gemme — prøv igen","Slip fri","s")};
  /// <summary>
  /// A null language, an unknown code or a null entry all yield the English texts.
  /// </summary>
  internal static EscapeText Get(string language){return language!=null&&Texts.TryGetValue(language,out EscapeText value)&&value!=null?value:Texts["en"];}
 }
 /// <summary>
 /// Reads the game's language and right-to-left settings through private Hub fields.
 /// </summary>
 internal static class GameLocalization {
  /// <summary>
  /// Both fields are read from the Hub.s instance on each call, not cached.
  /// </summary>
  static readonly FieldInfo LanguageField=AccessTools.Field(typeof(Hub),"lcman"),RtlField=AccessTools.Field(typeof(Hub),"rtlEnforcer");
  /// <summary>
  /// Falls back to "en" when Hub.s is null, when the field is not an L10NManager, or when its
  /// language is null.
  /// </summary>
  internal static string Language=>Hub.s==null?"en":(LanguageField.GetValue(Hub.s) as L10NManager)?.language??"en";
  /// <summary>
  /// Re-evaluated on each access, so a language change in the game is picked up on the next read.
  /// </summary>
  internal static EscapeText Text=>EscapeTranslations.Get(Language);
  /// <summary>
  /// The game's enforcer wins when present. Without it, Arabic text is marked right-to-left and
  /// reshaped, and every other language is reset to left-to-right, which clears a flag left over
  /// from an earlier Arabic pass on the same component.
  /// </summary>
  internal static void ApplyDirection(TMP_Text text) { RTLEnforcer enforcer=Hub.s==null?null:RtlField.GetValue(Hub.s) as RTLEnforcer;if(enforcer!=null)enforcer.ApplyText(text);else if(Language=="ar"){text.isRightToLeftText=true;text.text=ArabicFixer.FixForRTL(text.text,true,false);}else text.isRightToLeftText=false; }
 }
}
