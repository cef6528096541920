/*
 * Three enums: five report categories, thirteen report tags, and a two-valued Present or Missing
 * rule condition.
 */
using UnityEngine;

public enum ReportCategory { Food, Sport, Cleanliness, Social, Other }
public enum ReportTag { Food, HomeFood, HotFood, JunkFood, TrashFood, Sport, CharacterCleaning, RoomCleaning, ChatSocial, CallSocial, AliveMeeting, AlcoholUse, DrugUse }
public enum ReportRuleCondition { Present, Missing }
