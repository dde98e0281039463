/*
 * Edits a math expression in response to typed text and command words. The expression is a flat
 * array of terms in postfix order, where each operator or function follows the terms of its
 * arguments and the root comes last. Insert reloads the terms from the painter and passes the
 * keystroke to InsertManager, which lets HandleKey move the cursor, change the selection or
 * delete; otherwise it builds a term in CreateInsertedTerm and splices it in with InsertTerm, and
 * the result goes through a structure repair and a conversion to standard form. The cursor is an
 * int pair (term index, and step inside that term with -1 meaning before its first step), the
 * selection is a pair of term indices with -1 for none, and both are changed in place. Tree
 * queries such as FindParent, FirstElement and GetMemChild come from the painter, whose
 * CurrentTerms list lets StartRename and SetTermText edit several matching terms at once.
 */
using System;
using System.Collections.Generic;

using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Numeric;
using TalviMex.Math.Symbolic;
using Expression = TalviMex.Manager.Expression;

namespace TalviMex.Controls
{
	internal class MathEditor
	{
		/// <summary>
		/// Shared with the view: it supplies the user-form term array and the tree lookups
		/// (FindParent, FirstElement, GetMemChild, IsCommonFunction), and this class writes its
		/// IsEdited, CurrentTerms and BreakIndex.
		/// </summary>
		private readonly MathPainter painter;
		/// <summary>
		/// Working copy of the expression in postfix order. Splices replace it with a new, longer
		/// or shorter array, so any index computed before a splice must be recomputed against the
		/// new array. It is reassigned from the painter at the start of StartRename, Insert and
		/// Update.
		/// </summary>
		private Term[] terms;
		/// <summary>
		/// Text-entry manager fetched once per InsertManager call. GetFor(term, pos) gives a state
		/// whose Count is the number of cursor steps in the term's text and whose IsText tells
		/// whether the position is inside text; every helper reached from InsertManager relies on
		/// it being set.
		/// </summary>
		private TermsConverter.TextEntryManager state;
	
		public MathEditor(MathPainter painter) {
			this.painter = painter;
		}
		
		/// <summary>
		/// Index of argument number child of the term at parent; across this file child 0 is the
		/// first operand and ArgsCount-1 the last.
		/// </summary>
		private int GetMemChild(int parent, int child)
		{
			return painter.GetMemChild(parent, child);
		}
		
		/// <summary>
		/// Looks up a function's description in three places in order (the session's built-in list
		/// by exact text, then Computation.dataFast, then Computation.dataLegacy) and stops at the
		/// first hit. The plugin that answered is discarded; functionInfo is null on the false
		/// return.
		/// </summary>
		private bool TryGetFunctionInfo(SessionProfile sessionProfile, Term function, out TermInfo functionInfo, bool standard)
		{
			foreach(TermInfo builtInFunction in sessionProfile.BuiltInFunctions) {
				if (function.Text == builtInFunction.Text) {
					functionInfo = builtInFunction;
					return true;
				}
			}
			PluginInfo manager;
			if (Computation.dataFast.Contains(sessionProfile, function, out manager, out functionInfo, standard)) {
				return true;
			}
			if (Computation.dataLegacy.Contains(sessionProfile, function, out manager, out functionInfo, standard)) {
				return true;
			}
			functionInfo = null;
			return false;
		}
		
		/// <summary>
		/// Returns null when the function is unknown; callers treat null and an empty array alike
		/// and fall back to placeholder arguments.
		/// </summary>
		private Term[] GetDefaultArgs(SessionProfile sessionProfile, Term function, bool standard)
		{
			TermInfo functionInfo;
			if (TryGetFunctionInfo(sessionProfile, function, out functionInfo, standard)) {
				return functionInfo.DefaultArguments;
			} else {
				return null;
			}
		}
		
		/// <summary>
		/// Ends an active selection by moving the cursor to its last term and clearing both ends;
		/// nothing happens unless both ends are set. An end past the array sends the cursor to term
		/// 0. The step becomes a variable's last step and 0 for any other type.
		/// </summary>
		private void CollapseSelectionToEnd(int[] watch, int[] sel)
		{
			if (sel[0] != -1 && sel[1] != -1) {
				watch[0] = sel[1];
				if (watch[0]>=terms.Length) watch[0]=0;
				watch[1] = terms[watch[0]].Type == TermType.Variable ? state.GetFor(terms[watch[0]], -1).Count-1 : 0;
				sel[0] = sel[1] = -1;
			}
		}
		
		/// <summary>
		/// When the root (the last term) is a binary "=", returns the equation side that holds
		/// cursorPosition, judged by whether the index falls inside the left side's length.
		/// Otherwise, or with no cursor, it returns the whole array. StartRename uses only the
		/// length of the result.
		/// </summary>
		private Term[] GetSideElementsLight(int cursorPosition)
		{	
			int eqPosition = terms.Length - 1;
			if (cursorPosition != -1 && terms[eqPosition].Type == TermType.Operator && terms[eqPosition].Text == "=" && terms[eqPosition].ArgsCount == 2) {
				Term[][] sides = Expression.Split(terms, eqPosition);
				if (cursorPosition < sides[0].Length) return sides[0]; else return sides[1];
			} else {
			  return terms;
			}
		}
		
		internal void SetTermText(Term[] equ, int watch, string text)
		{
			SetTermText(equ, watch, text, equ[watch].Type);
		}
		
		/// <summary>
		/// While a rename is active, painter.CurrentTerms lists the occurrences being renamed and
		/// all of them get the new text and type, so the watch index is not used; otherwise only
		/// the term at watch changes.
		/// </summary>
		private void SetTermText(Term[] equ, int watch, string text, TermType type) {
			if (painter.CurrentTerms != null) {
				foreach(int t in painter.CurrentTerms) {
					equ[t].Text = text;
					equ[t].Type = type;
				}
			} else {
				equ[watch].Text = text;
				equ[watch].Type = type;
			}
		}
		
		/// <summary>
		/// Starts renaming the term under the cursor. Among the first n terms, where n is the
		/// length of the cursor's equation side, it collects the indices of terms that compare
		/// equal to it, stopping at the first "@". Later SetTermText calls then edit them together.
		/// An invalid cursor leaves CurrentTerms as it was.
		/// </summary>
		internal void StartRename(int cursorPosition)
		{
			terms = painter.GetTermsUser();
			if (cursorPosition == -1 || cursorPosition >= terms.Length) return;
			painter.CurrentTerms = new List<int>();
			for (int i=0, sideLength = GetSideElementsLight(cursorPosition).Length; i<sideLength; i++) {
				if (terms[i].Text == "@") break;
				if (terms[cursorPosition] == terms[i]) painter.CurrentTerms.Add(i);
			}
		}
		
		/// <summary>
		/// Ends renaming so that SetTermText edits one term again. CreateInsertedTerm calls this
		/// before inserting a bracket, an operator, an exponent or a function call.
		/// </summary>
		public void StopRename()
		{
			painter.CurrentTerms = null;
		}
		
		/// <summary>
		/// Applies one keystroke or inserted string and returns the result in standard form. value
		/// is either text to insert or a command word handled by HandleKey. watch and sel are
		/// updated in place, stateChanged reports the kind of change, and showSuggestions receives
		/// the index of a term whose text was edited.
		/// </summary>
		public Term[] Insert(SessionProfile sessionProfile, string value, int[] watch, int[] sel, ref ChangeType stateChanged, ref int showSuggestions)
		{
			terms = painter.GetTermsUser();
			// Cursor and selection are saved so that a failure in the structure repair can put
			// them back as they were before the keystroke.
			int oldWatch_0 = watch[0];
			int oldWatch_1 = watch[1];
			int oldSel_0 = sel[0];
			int oldSel_1 = sel[1];
			InsertManager(sessionProfile, value, watch, sel, ref stateChanged, ref showSuggestions);
			try {
				// TryFixStructure may rebuild the array. If it throws, the edit is dropped: the
				// cursor and selection are restored, no change is reported, and the painter's own
				// terms are returned instead of the edited ones.
				if (Entry.TryFixStructure(terms, out Entry fixedTerms))
					terms = fixedTerms.ToTermsList().ToArray();
			} catch {
				watch[0] = oldWatch_0;
				watch[1] = oldWatch_1;
				sel[0] = oldSel_0;
				sel[1] = oldSel_1;
				stateChanged = ChangeType.NoChanges;
				return painter.GetTerms();
			}
			// The painter is marked edited only when something changed and a cursor still exists.
			// ToStandard gets the cursor index only when there was a change, and -1 otherwise.
			painter.IsEdited = stateChanged != ChangeType.NoChanges && watch[0] > -1;
			return TermsConverter.ToStandard(sessionProfile, terms, stateChanged != ChangeType.NoChanges ? watch[0] : -1);
		}
		
		/// <summary>
		/// Reconverts the painter's current terms to standard form without editing them and clears
		/// the edited flag.
		/// </summary>
		public Term[] Update(SessionProfile sessionProfile)
		{
			terms = painter.GetTermsUser();
			painter.IsEdited = false;
			return TermsConverter.ToStandard(sessionProfile, terms);
		}
		
		/// <summary>
		/// Routes one keystroke: a newline breaks the equation, keys that HandleKey recognises are
		/// handled there, and anything else becomes a new term that InsertTerm splices in. For unit
		/// or absolute terms the step is shifted by one on entry and shifted back in the finally
		/// block, so the helpers work with the shifted position.
		/// </summary>
		private void InsertManager(SessionProfile sessionProfile, string value, int[] watch, int[] sel, ref ChangeType stateChanged, ref int showSuggestions)
		{
			// Without a cursor on an existing term nothing happens, and stateChanged keeps the
			// caller's value.
			if (watch[0] == -1 || watch[0]>=terms.Length) return;
			state = TermsConverter.GetManager(sessionProfile, true);
			try {
				// A newline only re-breaks the display through the painter's break indices, so it
				// is reported as a visual change rather than a semantic one.
				if (value == "\n") {
					terms = EquationBreaking.BreakEquation(painter.BreakIndex, terms, watch);
					stateChanged = ChangeType.VisualChange;
					return;
				}
				// Outside text, "@", "?" and ";" are refused, except that ";" is allowed when it
				// is the session's argument separator.
				if (!state.GetFor(terms[watch[0]], watch[1]).IsText) {
					if (value.IndexOf("@") != -1 || value.IndexOf("?") != -1
						|| sessionProfile.ArgumentsSeparator != ';' && value.IndexOf(";") != -1) return;
				}
				#pragma warning disable 618
				// This shift is undone by the matching check at the end of the finally block, so a
				// change to one test must be mirrored in the other.
				if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && state.GetFor(terms[watch[0]], watch[1]).Count > 1) watch[1]++;
				#pragma warning restore 618
				// Empty input is ignored. Outside text, a closing bracket or a brace is also
				// ignored; only "(" creates a bracket term.
				if (watch[0] < 0 || watch[0]>=terms.Length || value == "" || (!state.GetFor(terms[watch[0]], watch[1]).IsText && (value == ")" || value == "{" || value == "}"))) return;
				// A quote is accepted only into an empty "#" slot, where InsertTerm doubles it to
				// open a text value.
				if (value == "\"" && terms[watch[0]].Text != "#") return;
				// The "#" variable with no arguments marks an empty slot; the helpers insert
				// copies of this instance.
				Term placeholder = new Term("#", TermType.Variable, 0);
				// A true result means the key was consumed. If it reported no change but the
				// painter already holds edits, a semantic change is reported.
				if (HandleKey(sessionProfile, ref value, placeholder, watch, sel, ref stateChanged, ref showSuggestions)) {
				    if (stateChanged == ChangeType.NoChanges) { if (painter.IsEdited) stateChanged = ChangeType.SemanticChange; }
                    return;
                }
				// CreateInsertedTerm returns Term.Empty when it has already rewritten the array
				// itself (exponents, separators, matrices) or when the input yields nothing;
				// either way the change is counted as semantic before returning.
				Term ins = CreateInsertedTerm(sessionProfile, value, placeholder, watch, sel);
				stateChanged = ChangeType.SemanticChange;
				if ((ins.Text == Term.Empty.Text && ins.ArgsCount == Term.Empty.ArgsCount) || watch[0]<0 || watch[0]>=terms.Length) return;
				// Any inserted term discards the stored line-break positions.
				painter.BreakIndex.Clear();
				// Typing a structural term while inside text with a selection moves the cursor to
				// the term's beginning before insertion.
				if (state.GetFor(terms[watch[0]], watch[1]).IsText && sel[0] != -1 && sel[1] != -1 && ins.Type != TermType.Variable)
				{
				  watch[1] = -1;
				}
				InsertTerm(sessionProfile, placeholder, ins, watch, sel, ref stateChanged, ref showSuggestions);
			} finally {
				// The array may have shrunk during the edit. The cursor is therefore clamped to
				// the last term and placed at its last step before the unit shift is undone.
				if (watch[0]>-1) {
					if (watch[0] >= terms.Length) {
						watch[0] = terms.Length-1;
						watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count-1;
					}
					#pragma warning disable 618
					if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && state.GetFor(terms[watch[0]], watch[1]).Count > 1 && watch[1]!=-1) watch[1]--;
					#pragma warning restore 618
				}
			}
		}
		
		/// <summary>
		/// Handles cursor movement, selection, deletion and a few key rewrites, returning true when
		/// the key is fully handled. Outside text, "\\", "[" and "]" are rewritten in value, and so
		/// is "≡" inside text; these return false so that InsertManager inserts the rewritten
		/// string. For example, with ";" as separator, "[" becomes the El name followed by "(;",
		/// which CreateInsertedTerm reads as a two-argument function.
		/// </summary>
		private bool HandleKey(SessionProfile sessionProfile, ref string value, Term placeholder, int[] watch, int[] sel, ref ChangeType stateChanged, ref int showSuggestions)
		{
			if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == "\\") {
				value = TalviMex.Manager.Functions.Sqrt + "(";
			} else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == "[") {
				value = TalviMex.Manager.Functions.El + "(" + sessionProfile.ArgumentsSeparator;
			} else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == "]") {
				value = TalviMex.Manager.Functions.Line + "(";
			} else if (value == "LEFT" || value == "CLEFT" || value == "SLEFT" || value == "UP") {
			    #pragma warning disable 618
				// At the first step of a multi-step unit term the step drops to -1. This reverses
				// InsertManager's shift so that the movement below starts from the term's
				// beginning.
				if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && state.GetFor(terms[watch[0]], watch[1]).Count > 1 && watch[1]==0) watch[1] -= 1;
                #pragma warning restore 618
				// SLEFT opens a one-term selection at the cursor if none exists. The other keys,
				// when a selection exists, only collapse it: the cursor goes to the beginning of
				// whichever of the cursor and the selection start is further left, and the method
				// returns.
				if (value == "SLEFT") {
					if (sel[0] == -1 || sel[1] == -1) {
						sel[0] = watch[0];
						sel[1] = watch[0];
						painter.Selector(sel);
					}
				} else {
					if (sel[0] != -1) {
						if (watch[0] > sel[0]) watch[0] = sel[0];
						watch[1] = -1;
						sel[0] = sel[1] = -1;
						return true;
					}
			    }
                int i;
			    // Inside a term, variables step one left, and so do common functions when not just
			    // after the name; CLEFT jumps to the beginning. Other terms move into their last
			    // argument instead.
			    if (watch[1] > -1) {
			      if (terms[watch[0]].Type == TermType.Variable || (painter.IsCommonFunction(watch[0]) && watch[1] != state.GetFor(terms[watch[0]], -1).Count)) {
			        if (value == "CLEFT") watch[1] = -1; else watch[1] -= 1;
			      } else {
		          	// Walks back from the last argument's root and picks the first term that is
		          	// not one of the two slots directly before a resizable function (the count
		          	// terms that the separator and delete paths adjust). The cursor goes to that
		          	// term's end.
		          	for (i = GetMemChild(watch[0], terms[watch[0]].ArgsCount - 1); i >= 0; i--) {
		          		int fp = painter.FindParent(i);
		          		if (fp - i > 2 || !TalviMex.Manager.GlobalProfile.IsResizableFunction(terms[fp].Text)) {
		          			watch[0] = i;
		          			// End-of-term position by type: a variable's last step (Count-1), a
		          			// function's position just after its name (Count), and 0 for operators
		          			// and brackets. The same rule recurs through this file wherever the
		          			// cursor lands on a term's end.
		          			if (terms[watch[0]].Type == TermType.Variable) {
		          				watch[1] = state.GetFor(terms[watch[0]], -1).Count-1;
		          			} else if (terms[watch[0]].Type == TermType.Function) {
		          				watch[1] = state.GetFor(terms[watch[0]], -1).Count;
		          			} else {
		          				watch[1] = 0;
		          			}
		          			break;
		          		}
		          	}
			      }
			      // With SLEFT the term moved to becomes the selection start. After the painter's
			      // Selector has seen the pair, the cursor is kept no further left than sel[0] and
			      // set to the term's beginning.
			      if (value == "SLEFT") {
			        sel[0] = watch[0];
			        painter.Selector(sel);
			        if (sel[0] > watch[0]) watch[0] = sel[0];
			       	watch[1] = -1;
			      }
			      return true;
                }
			    // At a term's beginning the cursor leaves the term. An operator, bracket or
			    // function that starts its parent's span climbs to the parent; otherwise the
			    // search continues from the first term of its own subtree.
			    i = watch[0];
                if (terms[watch[0]].Type != TermType.Variable) {
			    	if (painter.FirstElement(painter.FindParent(watch[0])) == painter.FirstElement(watch[0])) {
			    		int oldWatch = watch[0];
			    		watch[0] = painter.FindParent(watch[0]);
			    		if (value == "SLEFT") {
			    			sel[0] = watch[0];
			    			painter.Selector(sel);
			    			if (sel[0] > watch[0]) watch[0] = sel[0];
			    			watch[1] = -1;
			    		} else if (oldWatch != watch[0] && painter.IsCommonFunction(watch[0])) {
			    			// Climbing into a common function lands at the end of its name,
			    			// Count-1, not at Count.
			    			watch[1] = state.GetFor(terms[watch[0]], -1).Count-1;
			    		}
			    		return true;
			    	}
                    i = painter.FirstElement(watch[0]);
			    } else {
			    	// A variable that is the first term of its parent's span also climbs to the
			    	// parent. It lands at the end of the name when the parent is a common
			    	// function, and at the parent's beginning otherwise.
			    	if (painter.FirstElement(painter.FindParent(watch[0])) == watch[0]) {
			    		watch[0] = painter.FindParent(watch[0]);
			      		if (painter.IsCommonFunction(watch[0])) {
			      			watch[1] = state.GetFor(terms[watch[0]], -1).Count-1;
			      		} else {
			        		watch[1] = -1;
			        	}
			      		if (value == "SLEFT") {
			        		sel[0] = watch[0];
			        		painter.Selector(sel);
			        		if (sel[0] > watch[0]) watch[0] = sel[0];
			       			watch[1] = -1;
			      		}
			      		return true;
			    	}
			    }
                // Otherwise the cursor steps to the term just before the current subtree's first
                // term and lands at its end. Example: in [a, b, +] at the beginning of b,
                // FirstElement of + is 0, which is not 1, so i stays 1 and the cursor moves to a
                // at its last step.
                if (i > -1) {
			      watch[0] = --i; // left
			      if (terms[watch[0]].Type == TermType.Variable) {
			      	watch[1] = state.GetFor(terms[watch[0]], -1).Count-1;
			      } else if (terms[watch[0]].Type == TermType.Function) {
			      	watch[1] = state.GetFor(terms[watch[0]], -1).Count;
			      } else {
			        watch[1] = 0;
			      }
			    }
			    if (value == "SLEFT") {
			        sel[0] = watch[0];
			        painter.Selector(sel);
			        if (sel[0] > watch[0]) watch[0] = sel[0];
			       	watch[1] = -1;
			    }
				return true;
			} else if (value == "RIGHT" || value == "CRIGHT" || value == "SRIGHT" || value == "DOWN") {
				// SRIGHT opens a one-term selection if none exists. The other keys, when a
				// selection exists, jump to the end of its last term, clear it and return.
				if (value == "SRIGHT") {
					if (sel[0] == -1 || sel[1] == -1) {
						sel[0] = watch[0];
						sel[1] = watch[0];
						painter.Selector(sel);
					}
				} else {
					if (sel[1] != -1) {
						watch[0] = sel[1];
						if (terms[watch[0]].Type == TermType.Variable) {
							watch[1] = state.GetFor(terms[watch[0]], -1).Count-1;
						} else if (terms[watch[0]].Type == TermType.Function) {
							watch[1] = state.GetFor(terms[watch[0]], -1).Count;
						} else {
							watch[1] = 0;
						}
						sel[0] = sel[1] = -1;
						return true;
					}
				}
			    int i = watch[0];
				// Before the term's last step, variables and common functions step right, and
				// CRIGHT jumps to the last step. Other terms not at position 0 move the cursor
				// into their first argument: the nearest earlier term whose subtree starts where
				// this term's does is the root of the first operand.
				if (watch[1] < state.GetFor(terms[watch[0]], -1).Count-1) {
					if (terms[watch[0]].Type == TermType.Variable || painter.IsCommonFunction(watch[0])) {
					    if (value == "CRIGHT") watch[1] = state.GetFor(terms[watch[0]], -1).Count-1; else watch[1]++;
						return true;
					}
					if (watch[1] != 0) {
						i = painter.FirstElement(watch[0]);
						for (int j = watch[0]-1; j >= 0; j--) {
							if (i == painter.FirstElement(j)) {
								watch[0] = j;
								return true;
							}
						}
					}
				}
				// From the end of a function's name the cursor enters its first argument at the
				// beginning.
				if (terms[watch[0]].Type == TermType.Function && watch[1] == state.GetFor(terms[watch[0]], -1).Count-1) {
					i = painter.FirstElement(watch[0]);
					for (int j = watch[0]-1; j >= 0; j--) {
						if (i == painter.FirstElement(j)) {
							watch[0] = j;
							watch[1] = -1;
							return true;
						}
					}
				} else if (i+1 < terms.Length) {
					// Otherwise the move toward the next term, i+1, depends on the current term's
					// parent.
					int fp = painter.FindParent(i);
					// When the parent is a binary "=" and the cursor is still left of it, the
					// cursor jumps to the beginning of the second argument of a binary "@" on the
					// right side. If the right side is not such a term, this branch moves nothing.
					if (terms[fp].Text == "=" && terms[fp].ArgsCount == 2 && watch[0]+1 < fp) {
						int eqId = painter.GetMemChild(fp, 1);
						if (eqId>-1 && terms[eqId].Text == "@" && terms[eqId].ArgsCount == 2) {
							watch[0] = painter.GetMemChild(eqId, 1);
							watch[1] = -1;
						}
					} else if (fp - (i+1) == 0 || (fp - (i+1) <= 2 && TalviMex.Manager.GlobalProfile.IsResizableFunction(terms[fp].Text))) {
						watch[0] = fp;
						if (terms[watch[0]].Type == TermType.Function) {
							watch[1] = state.GetFor(terms[watch[0]], -1).Count;
						} else {
							watch[1] = 0;
						}
					} else {
						// Otherwise the cursor goes to the beginning of a subtree that starts
						// right after the current term. Scanning j down from the parent to i+1,
						// the first j whose parent's span starts at i+1 selects that parent;
						// failing that, the cursor goes to term i+1 itself.
						watch[1] = -1;
						for (int j = fp; j >= i+1; j--) {
							int fpJ = painter.FindParent(j);
							if (i + 1 == painter.FirstElement(fpJ)) {
								watch[0] = fpJ;
								if (value == "SRIGHT") {
									sel[1] = watch[0];
									painter.Selector(sel);
									if (sel[1] < watch[0]) watch[0] = sel[1];
									if (terms[watch[0]].Type == TermType.Variable) {
										watch[1] = state.GetFor(terms[watch[0]] ,watch[1]).Count-1;
									} else {
										watch[1] = 0;
									}
								}
								return true;
							}
						}
						watch[0] = i+1;
					}
				}
				// SRIGHT makes the term landed on the selection end. The cursor is kept no further
				// right than sel[1] and placed at a variable's last step, or at 0 for other terms.
				if (value == "SRIGHT") {
					sel[1] = watch[0];
					painter.Selector(sel);
				    if (sel[1] < watch[0]) watch[0] = sel[1];
					if (terms[watch[0]].Type == TermType.Variable) {
						watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count-1;
					} else {
						watch[1] = 0;
					}
				}
				return true;
			} else if (value == "HOME") {
				// HOME goes to the first term's beginning.
				watch[0] = 0;
				watch[1] = -1;
				return true;
			} else if (value == "END") {
				watch[0] = terms.Length-1;
				// END lands on the last term, the root, at a variable's last step or at position
				// 0; functions do not get Count here.
				watch[1] = terms[terms.Length-1].Type == TermType.Variable ? state.GetFor(terms[terms.Length-1], -1).Count-1 : 0;
				return true;
			} else if (value == "SELECTALL") {
				// Selects from the first term to the root without passing the pair through the
				// painter's Selector.
				sel[0] = 0;
				sel[1] = terms.Length-1;
				return true;
			} else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == " ") {
				// A space outside text clears the selection and jumps forward to the next
				// operator, function or bracket. Example: in [a, b, +] with the cursor in a, the
				// step is first reset to 0, b is skipped as a variable, and the cursor lands on +
				// at 0.
				sel[0] = sel[1] = -1;
				// Before the search: inside a function name the step moves just past the name, and
				// a one-term expression keeps the cursor on that term at its last step. Otherwise
				// a positive step becomes 0, and the search starts over from term 0 when the
				// cursor is already on the last term.
				if (watch[1] != -1 && watch[1] != state.GetFor(terms[watch[0]], watch[1]).Count && terms[watch[0]].Type == TermType.Function) {
					watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count;
				} else if (terms.Length == 1) {
					watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count-1;
				} else {
					if (watch[1] > 0) watch[1] = 0;
					if (watch[0]+1 >= terms.Length) watch[0] = 0;
				}
				for (int i = watch[0]+1; i<terms.Length; i++) {
					if (terms[i].Type == TermType.Operator || terms[i].Type == TermType.Function || terms[i].Type == TermType.Bracket) {
						watch[0] = i;
						// A cursor at -1 stays at the beginning of the term found. Any other step
						// lands at the end of a function name or at 0.
						if (watch[1] == -1) break;
						if (terms[watch[0]].Type == TermType.Function) {
							watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count;
						} else {
							watch[1] = 0;
						}
						break;
					}
				}
				return true;
			} else if (state.GetFor(terms[watch[0]], watch[1]).IsText && value == "≡") {
				value = "=";
			} else if (value == "DELETE") {
				// With a selection, one selected term is blanked to "#" in place, keeping its
				// type, and a range is replaced by one placeholder. The new length is Length -
				// (sel[1] - sel[0]): for 5 terms and sel = [1, 3], three terms leave and one
				// enters, giving [t0, #, t4] with the cursor on the placeholder.
				if (sel[0] != -1 && sel[1] != -1) {
					if (sel[0] == sel[1]) {
						terms[sel[0]].Text = "#";
						watch[1] = 0;
					} else if (sel[0] != sel[1]) {
						Term[] newTerms = new Term[terms.Length - (sel[1] - sel[0])];
						int k;
						for (k = 0; k < sel[0]; k++) {
							newTerms[k] = terms[k];
						}
						watch[0] = k;
						watch[1] = 0;
						newTerms[k++] = new Term(placeholder);
						int l = sel[1]+1;
						while (k<newTerms.Length) {
							newTerms[k] = terms[l];
							k++;
							l++;
						}
						terms = newTerms;
					}
					sel[0] = sel[1] = -1;
					stateChanged = ChangeType.SemanticChange;
				} else if (terms[watch[0]].Type == TermType.Variable) {
					// For a variable, i is its step count. Before the last step, the next
					// character is removed: a one-step text becomes "#" (an existing "#" only
					// resets the step), and a quote next selects the whole term instead of
					// deleting it. At the last step the deletion crosses into the surrounding
					// structure through DeleteBeyondTerm.
					int i = state.GetFor(terms[watch[0]], watch[1]).Count;
					if (watch[1] < i-1) {
						if (i == 1) {
							if (terms[watch[0]].Text == "#") {
								watch[1] = 0;
							}
							else
								SetTermText(terms, watch[0], "#");
						}
						else if (terms[watch[0]].Text[watch[1]+1] == '\"') {
						  sel[0] = sel[1] = watch[0];
						  watch[1] = i;
						  
						} else
							SetTermText(terms, watch[0], state.GetFor(terms[watch[0]], -1).Remove(watch[1]+1, 1));
					} else if(watch[1] == i-1) {
						DeleteBeyondTerm(placeholder, watch, sel, true);
					}
				  stateChanged = ChangeType.SemanticChange;
				  showSuggestions = watch[0];
				} else if (terms[watch[0]].Type == TermType.Function && watch[1] < state.GetFor(terms[watch[0]], watch[1]).Count-1 && painter.IsCommonFunction(watch[0])) {
					if (state.GetFor(terms[watch[0]], watch[1]).Count == 1) {
						if (terms[watch[0]].ArgsCount == 1) {
							SetTermText(terms, watch[0], "(", TermType.Bracket);
						} else
							SetTermText(terms, watch[0], "#");
					} else
						SetTermText(terms, watch[0], state.GetFor(terms[watch[0]], -1).Remove(watch[1]+1, 1));
                    stateChanged = ChangeType.SemanticChange;
                    showSuggestions = watch[0];
				}
				// DELETE is reported as handled even when none of the cases applied.
				return true;
			} else if (value == "\b" || value == "BACK") {
				// BACK with a selection works like DELETE, except that a single selected
				// non-variable is not blanked; only the selection is cleared.
				if (sel[0] != -1 && sel[1] != -1) {
					if (sel[0] == sel[1] && terms[sel[0]].Type == TermType.Variable) {
						terms[sel[0]].Text = "#";
						watch[1] = 0;
					} else if (sel[0] != sel[1]) {
						Term[] newTerms = new Term[terms.Length - (sel[1] - sel[0])];
						int k;
						for (k = 0; k < sel[0]; k++) {
							newTerms[k] = terms[k];
						}
						watch[0] = k;
						watch[1] = 0;
						newTerms[k++] = new Term(placeholder);
						int l = sel[1]+1;
						while (k<newTerms.Length) {
							newTerms[k] = terms[l];
							k++;
							l++;
						}
						terms = newTerms;
					}
				  sel[0] = sel[1] = -1;
				  stateChanged = ChangeType.SemanticChange;
				} else if (watch[1] == -1) {
					DeleteBeyondTerm(placeholder, watch, sel, false);
					stateChanged = ChangeType.SemanticChange;
				}else if (terms[watch[0]].Type == TermType.Variable) {
					if (watch[1] > -1) {
						// For a variable, a one-step text becomes "#", and a closing quote at or
						// past the last step selects the whole term; otherwise the character at
						// the step is removed. The step then moves left by one, so after the quote
						// case it ends at the last step.
						TermsConverter.TextEntryManager.TextEntryState newState = state.GetFor(terms[watch[0]], watch[1]);
						if (newState.Count == 1) {
							SetTermText(terms, watch[0], "#");
						} else if (terms[watch[0]].Text.EndsWith("\"") && watch[1] >= newState.Count-1) {
						  sel[0] = sel[1] = watch[0];
						  watch[1] = newState.Count;
						  
						} else {
							SetTermText(terms, watch[0], state.GetFor(terms[watch[0]], -1).Remove(watch[1], 1));
						}
						watch[1] -= 1;
					}
					showSuggestions = watch[0];
                    stateChanged = ChangeType.SemanticChange;
				} else if (terms[watch[0]].Type == TermType.Function && watch[1] != state.GetFor(terms[watch[0]], watch[1]).Count) {
					if (watch[1] > -1) {
						if (state.GetFor(terms[watch[0]], watch[1]).Count == 1) {
							if (terms[watch[0]].ArgsCount == 1) {
								SetTermText(terms, watch[0], "(", TermType.Bracket);
							} else
								SetTermText(terms, watch[0], "#");
						} else
							SetTermText(terms, watch[0], state.GetFor(terms[watch[0]], -1).Remove(watch[1], 1));
						watch[1] -= 1;
					}
					showSuggestions = watch[0];
                    stateChanged = ChangeType.SemanticChange;
				} else if (watch[1] == 0 || (terms[watch[0]].Type == TermType.Function && watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count)) {
					sel[0] = painter.FirstElement(watch[0]);
					sel[1] = watch[0];
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Deletes across the boundary of the cursor term by changing the structure around it. l2r
		/// is true when DELETE is pressed at a term's end and false when BACK is pressed at its
		/// beginning. The terms after the cursor are scanned in postfix order, the first one
		/// matching a case below is rewritten, and the method returns; if none matches, the array
		/// is unchanged.
		/// </summary>
		private void DeleteBeyondTerm(Term placeholder, int[] watch, int[] sel, bool l2r)
		{
			// l2rTest picks the operand that must contain the cursor: the left one (child 0) going
			// forward and the right one (child 1) going backward. l2rInc picks the opposite
			// operand.
			int l2rTest = l2r ? 0 : 1, l2rInc = l2r ? 1 : 0;
            for (int i = watch[0]+1; i < terms.Length; i++) {
				// Matches a binary operator whose chosen operand spans the cursor, that is, the
				// cursor lies between that operand's first term and its root.
				if (terms[i].Type == TermType.Operator && terms[i].ArgsCount == 2 && watch[0]<=i && watch[0]>=painter.FirstElement(GetMemChild(i, l2rTest)) && watch[0]<=GetMemChild(i, l2rTest)) {
			        if (terms[i].Text != "$" && terms[watch[0]].Text != "#") {
			          // When the left operand is one term and the other operand is an empty "#",
			          // that "#" and the operator are both removed, two terms in all. Example
			          // going backward: [#, x, +] with the cursor at the beginning of x becomes
			          // [x], and the index drops by one so the cursor stays at the beginning of x.
			          if (painter.FirstElement(GetMemChild(i, 0)) == GetMemChild(i, 0) && terms[GetMemChild(i, l2rInc)].Text == "#") {
				        Term[] newTerms = new Term[terms.Length-2];
				        int j;
				        for (j = 0;j<GetMemChild(i, l2rInc);j++) newTerms[j] = terms[j];
				        for (;j<GetMemChild(i, 1);j++) newTerms[j] = terms[j+1];
				        for (;j<newTerms.Length;j++) newTerms[j] = terms[j+2];
				        terms = newTerms;
				        if (!l2r) { watch[0]--; watch[1] = -1; }
			          } else {
				        // "$" is a marker that InsertTerm later replaces with the next operator
				        // the user types.
				        terms[i].Text = "$";
			          }
			          return;
			        }
                    // Reached when the operator is already a "$" marker or the cursor term is
                    // empty. If both operands are single terms directly before the operator, the
                    // three terms merge into one variable whose text joins the two texts with "#"
                    // dropped. For example, [ab, cd, $] becomes [abcd] with the cursor at its last
                    // step, and two "#" give a placeholder.
                    if (painter.FirstElement(GetMemChild(i,0)) == i-2) {
				        Term[] newTerms = new Term[terms.Length-2];
				        int j;
				        for (j = 0;j<GetMemChild(i, 0);j++) newTerms[j] = terms[j];
				        watch[0] = j;
				        string newValue = (terms[watch[0]].Text != "#" ? terms[watch[0]].Text : "") + (terms[watch[0]+1].Text != "#" ? terms[watch[0]+1].Text : "");
				        newTerms[j++] = newValue != "" ? new Term(newValue, TermType.Variable, 0) : new Term(placeholder);
						watch[1] = state.GetFor(newTerms[j-1], -1).Count-1;
				        for (;j<newTerms.Length;j++) newTerms[j] = terms[j+2];
                        terms = newTerms;
                        return;
				    }
				    // Otherwise only an empty cursor term can be removed; a non-empty one ends the
				    // scan.
				    if (terms[watch[0]].Text != "#") break;
				    // Going backward, the "#" at the cursor and the term right after it are
				    // dropped, and the cursor moves to the end of the previous term. Going
				    // forward, terms after the cursor up to the following term's parent shift left
				    // by one, the next term is dropped and the rest shift by two; the cursor goes
				    // to the beginning at index total-1. If that would leave too few terms, the
				    // scan continues with the next i.
				    Term[] newTerms2 = new Term[terms.Length-2];
                    int j2;
				    for (j2 = 0;j2<watch[0];j2++) newTerms2[j2] = terms[j2];
				    if (!l2r) {
                      watch[0] = j2-1;
				      if (newTerms2[watch[0]].Type == TermType.Variable) {
					    watch[1] = state.GetFor(newTerms2[watch[0]], -1).Count-1;
				      } else if (newTerms2[watch[0]].Type == TermType.Function) {
					    watch[1] = state.GetFor(newTerms2[watch[0]], -1).Count;
				      } else {
					    watch[1] = 0;
				      }
				      for (;j2<newTerms2.Length;j2++) newTerms2[j2] = terms[j2+2];
                    } else {
                      int total = painter.FindParent(j2+1);
                      if (total + 2 >= terms.Length) continue;
      			      for (;j2<total;j2++) newTerms2[j2] = terms[j2+1];
      			      for (;j2<newTerms2.Length;j2++) newTerms2[j2] = terms[j2+2];
                      watch[0] = total - 1;
                      watch[1] = -1;
				    }
                    terms = newTerms2;
                    return;
		        } else {
		          // Matches a common function enclosing the cursor while the cursor sits on an
		          // empty "#" argument: that argument is removed and the function loses one
		          // argument. A one-argument function becomes a variable with the function's name,
		          // so [#, f] becomes [f]. The function's new index is i-1 because one term before
		          // it left.
		          if (painter.IsCommonFunction(i) && terms[i].Type ==  TermType.Function && painter.FirstElement(i) <= watch[0] && (terms[watch[0]].Type == TermType.Variable && terms[watch[0]].Text == "#")) {
		            Term[] newTerms = new Term[terms.Length-1];
			        if (GetMemChild(i, 0) == watch[0]) {
			          if (terms[i].ArgsCount == 1) {
				        int j;
				        for (j = 0;j<watch[0];j++) newTerms[j] = terms[j];
				        if (l2r) {
				          watch[1] = -1;
				        } else {
				          watch[1] = state.GetFor(terms[watch[0]+1], -1).Count-1;
				        }
				        for (;j<newTerms.Length;j++) newTerms[j] = terms[j+1];
				        newTerms[i-1] = new Term(terms[i].Text, TermType.Variable, 0);
			          } else {
					    int j;
				        for (j = 0;j<watch[0];j++) newTerms[j] = terms[j];
				        // When the first of several arguments is removed, going forward puts the
				        // cursor at the beginning of the term that slid into its place. Going
				        // backward puts it at the end of the term now at child 1's old index minus
				        // one; that term is read from the old array, where it still sits one place
				        // higher.
				        watch[0] = GetMemChild(i, l2rTest)-1+l2rInc;
				        if (l2r) {
				          watch[1] = -1;
				        } else {
				          if (terms[watch[0]+1].Type == TermType.Variable) {
					        watch[1] = state.GetFor(terms[watch[0]+1], -1).Count-1;
					      } else if (terms[watch[0]+1].Type == TermType.Function) {
					        watch[1] = state.GetFor(terms[watch[0]+1], -1).Count;
					      } else {
						    watch[1] = 0;
					      }
				        }
				        for (;j<newTerms.Length;j++) newTerms[j] = terms[j+1];
				        newTerms[i-1] = new Term(terms[i].Text, terms[i].Type, terms[i].ArgsCount-1);
			          }
			        } else {
					  int j;
				      for (j = 0;j<watch[0];j++) newTerms[j] = terms[j];
				      // When a later argument is removed, going forward puts the cursor at the
				      // beginning of the term that now fills the slot, and going backward at the
				      // end of the term before the slot.
				      watch[0] = j-1+l2rInc;
				      if (l2r) {
				        watch[1] = -1;
				      } else {
				        if (newTerms[watch[0]].Type == TermType.Variable) {
					      watch[1] = state.GetFor(newTerms[watch[0]], -1).Count-1;
					    } else if (newTerms[watch[0]].Type == TermType.Function) {
					      watch[1] = state.GetFor(newTerms[watch[0]], -1).Count;
					    } else {
						  watch[1] = 0;
					    }
				      }
				      for (;j<newTerms.Length;j++) newTerms[j] = terms[j+1];
				      newTerms[i-1] = new Term(terms[i].Text, terms[i].Type, terms[i].ArgsCount-1);
			        }
		            terms = newTerms;
		            return;
		          }
		          // Matches a resizable function with more than three arguments whose last two
		          // terms are variables, one of them "1", or a Functions.If with more than one
		          // argument. An empty "#" argument inside it is removed, and for the resizable
		          // function the count slot is lowered by one.
		          if (TalviMex.Manager.GlobalProfile.IsResizableFunction(terms[i].Text) && terms[i].ArgsCount > 3 && terms[i-1].Type == TermType.Variable && terms[i-2].Type == TermType.Variable && (terms[i-1].Text == "1" || terms[i-2].Text == "1") || terms[i].Text == TalviMex.Manager.Functions.If && terms[i].ArgsCount > 1) {
		           if ((GetMemChild(i, 0) <= watch[0] && terms[i].Type == TermType.Function) && (terms[watch[0]].Type == TermType.Variable && terms[watch[0]].Text == "#")) {
		             Term[] newTerms = new Term[terms.Length-1];
				     int j;
				     for (j = 0;j<watch[0];j++) newTerms[j] = terms[j];
				     if (GetMemChild(i, 0) < watch[0]) {
				       watch[0] = j-1;
				       if (newTerms[watch[0]].Type == TermType.Variable) {
					     watch[1] = state.GetFor(newTerms[watch[0]], -1).Count-1;
					   } else if (newTerms[watch[0]].Type == TermType.Function) {
						 watch[1] = state.GetFor(newTerms[watch[0]], -1).Count;
					   } else {
						 watch[1] = 0;
					   }
				       for (;j<newTerms.Length;j++) newTerms[j] = terms[j+1];
				     } else if (GetMemChild(i, 0) == watch[0]) {
				       for (;j<newTerms.Length;j++) newTerms[j] = terms[j+1];
				       watch[0] = GetMemChild(i, 1)-1;
				       if (newTerms[watch[0]].Type == TermType.Variable) {
					     watch[1] = state.GetFor(newTerms[watch[0]], -1).Count-1;
				       } else if (newTerms[watch[0]].Type == TermType.Function) {
					     watch[1] = state.GetFor(newTerms[watch[0]], -1).Count;
				       } else {
					     watch[1] = 0;
				       }
				     }
				     if (terms[i].Text != TalviMex.Manager.Functions.If) {
				       // The count slot that is not "1" is decremented. With the last two terms
				       // before the function being "3" and "1", k is 2 and "3" becomes "2" at its
				       // shifted index i-k-1.
				       int k = terms[i-1].Text != "1" ? 1 : 2;
				       newTerms[i-k-1].Text = (Convert.ToInt32(terms[i-k].Text) - 1).ToString();
				     }
				     newTerms[i-1] = new Term(terms[i].Text, terms[i].Type, terms[i].ArgsCount - 1);
				     terms = newTerms;
		             return;
		           }
		          }
		          // Any other non-variable term spanning the cursor gets its whole subtree
		          // selected, so the next delete key removes it through the selection branch.
		          if (terms[i].Type != TermType.Variable && painter.FirstElement(i) <= watch[0]) {
		          	sel[0] = painter.FirstElement(i);
		          	sel[1] = i;
		        	return;
                  }
		        }
	        }
		}
		
		/// <summary>
		/// Splices ins into the array at the cursor. Text typed into a term (inside text, or when
		/// ins is a variable) edits or combines with the cursor term. Outside text, a bracket,
		/// function or operator is placed in postfix position around the cursor's subtree, often
		/// with a new "#" slot where the cursor then lands. It recurses into itself for implicit
		/// multiplication and into InsertManager to clear a selection first.
		/// </summary>
		private void InsertTerm(SessionProfile sessionProfile, Term placeholder, Term ins, int[] watch, int[] sel, ref ChangeType stateChanged, ref int showSuggestions)
		{
			if (state.GetFor(terms[watch[0]], watch[1]).IsText || ins.Type == TermType.Variable)
			{
				// A selection is removed first by replaying a backspace through InsertManager. For
				// a multi-step unit term the step is shifted down around the call and restored
				// after it.
				if (sel[0] != -1 && sel[1] != -1) {
					#pragma warning disable 618
					if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && state.GetFor(terms[watch[0]], watch[1]).Count > 1) {
					#pragma warning restore 618
						watch[1]--;
						InsertManager(sessionProfile, "\b", watch, sel, ref stateChanged, ref showSuggestions);
						watch[1]+=1;
					} else {
						InsertManager(sessionProfile, "\b", watch, sel, ref stateChanged, ref showSuggestions);
					}
				}
				// Outside text, the standard decimal symbol is rewritten to the session's one.
				if (!state.GetFor(terms[watch[0]], watch[1]).IsText && ins.Text == TalviMex.Manager.GlobalProfile.DecimalSymbolStandard.ToString()) {
					ins.Text = sessionProfile.DecimalSymbol.ToString();
				}
				if (terms[watch[0]].Type == TermType.Variable) {
				  // An empty slot takes the typed text outright, with a lone quote doubled to open
				  // and close a text value; the step is taken from ins's step count.
				  if (terms[watch[0]].Text == "#") {
					watch[1] = state.GetFor(ins, -1).Count-1;
					if (ins.Text == "\"") {
						SetTermText(terms, watch[0], ins.Text+ins.Text);
					} else {
						SetTermText(terms, watch[0], ins.Text);
					}
				  } else {
				    // Typing something other than a number, or typing "i", into a number after its
				    // beginning inserts a multiplication first and then puts the text into the new
				    // right operand. Example, with no "$" marker involved: at the end of "2",
				    // typing x gives [2, #, *] and then [2, x, *]. A second decimal symbol in a
				    // number that already has one is ignored by the empty branch that follows.
				    if (watch[1] != -1 && (char.IsDigit(terms[watch[0]].Text[0]) || terms[watch[0]].Text[0] == sessionProfile.DecimalSymbol) && (!Manager.MathMethods.IsNumber(sessionProfile, ins.Text[0].ToString()) || ins.Text[0] == 'i') && ins.Text != sessionProfile.DecimalSymbol.ToString()) {
					    Term times = new Term("*", TermType.Operator, 2);
					    InsertTerm(sessionProfile, placeholder, times, watch, sel, ref stateChanged, ref showSuggestions);
					    InsertTerm(sessionProfile, placeholder, ins, watch, sel, ref stateChanged, ref showSuggestions);
					} else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && (ins.Text == sessionProfile.DecimalSymbol.ToString() && Manager.MathMethods.IsNumber(sessionProfile, terms[watch[0]].Text) && terms[watch[0]].Text.IndexOf(sessionProfile.DecimalSymbol.ToString()) != -1)) {
					} else {
				      #pragma warning disable 618
					  // A digit typed at the beginning of a non-numeric variable other than "'" is
					  // put in front as a factor: typing 3 before x gives [..., 3, x, *]. The
					  // index stays put and now points at the number, and the step then advances
					  // by the number's step count.
					  if (watch[1] == (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) ? 0 : -1) && Manager.MathMethods.IsNumber(sessionProfile, ins.Text[0].ToString()) && !Manager.MathMethods.IsNumber(sessionProfile, terms[watch[0]].Text[0].ToString()) && terms[watch[0]].Text != "'") {
					    Term[] newTerms = new Term[terms.Length + 2];
					    int i = 0;
					    for (;i<watch[0];i++) newTerms[i] = terms[i];
					    newTerms[i++] = ins;
					    newTerms[i++] = terms[watch[0]];
					    newTerms[i++] = new Term("*", TermType.Operator, 2);
					    for (;i<newTerms.Length;i++) newTerms[i] = terms[i-2];
					    terms = newTerms;
					  } else {
					    // Otherwise the text is inserted after the step and the step advances by
					    // the text's step count. Inside text, quotes in a text name are dropped
					    // first.
					    if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && watch[1] == -1) watch[1] += 1;
					    if (state.GetFor(terms[watch[0]], watch[1]).IsText && MathRegion.IsTextName(ins.Text, 0)) {
					      ins.Text = ins.Text.Replace("\"","");
					    }
					    SetTermText(terms, watch[0], state.GetFor(terms[watch[0]], -1).Insert(watch[1]+1, ins.Text));
					  }
					  watch[1] += state.GetFor(ins, -1).Count;
					  #pragma warning restore 618
					}
				  }
				  showSuggestions = watch[0];
				  return;
				} else if (terms[watch[0]].Type == TermType.Function) {
				  #pragma warning disable 618
				  // A digit typed at the start of a function name is multiplied in front of the
				  // whole function subtree through InsertFactorBefore. Text starting with "i" is left
				  // to normal insertion.
				  if (watch[1] == (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) ? 0 : -1) && Manager.MathMethods.IsNumber(sessionProfile, ins.Text[0].ToString()) && !Manager.MathMethods.IsNumber(sessionProfile, terms[watch[0]].Text[0].ToString())) {
					if (!ins.Text.StartsWith("i")) {
						InsertFactorBefore(painter, ins, watch);
						showSuggestions = watch[0];
						return;
					}
				  }
				  #pragma warning restore 618
				  // Just after a non-empty function's name, the text becomes a factor to the
				  // right: ins and a "*" follow the function, and the cursor moves to ins at its
				  // last step.
				  if (terms[watch[0]].Text != "#" && watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count) {
				    Term[] newTerms = new Term[terms.Length + 2];
				    int i = 0;
				    int j = 0;
				    for (j = 0;i<=watch[0];) {
				      newTerms[i] = terms[j];
				      i++;
				      j++;
				    }
				    newTerms[i++] = ins;
				    newTerms[i++] = new Term("*", TermType.Operator, 2);
				    for (;i<newTerms.Length;i++) newTerms[i] = terms[i-2];
				    terms = newTerms;
				    watch[0]++;
				    watch[1] = state.GetFor(ins, -1).Count-1;
				  } else if (terms[watch[0]].Text == "#") {
				    // An empty "#" name takes the text, and a common function's name gets it
				    // inserted after the step; other functions are left unchanged.
				    SetTermText(terms, watch[0], ins.Text);
				    watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count-1;
				  } else if (painter.IsCommonFunction(watch[0])) {
				    watch[1]++;
				    SetTermText(terms, watch[0], state.GetFor(terms[watch[0]], -1).Insert(watch[1], ins.Text));
				  }
				  showSuggestions = watch[0];
				  return;
				} else if (terms[watch[0]].Type == TermType.Bracket) {
				  // At a bracket's beginning, a number not starting with "i" becomes a factor in
				  // front. Any other text turns the bracket into a function of that name over the
				  // same argument.
				  if (watch[1] == -1) {
				    if (Manager.MathMethods.IsNumber(sessionProfile, ins.Text[0].ToString()) && !ins.Text.StartsWith("i")) {
				      InsertFactorBefore(painter, ins, watch);
				      return;
				    }
				    SetTermText(terms, watch[0], ins.Text, TermType.Function);
				    showSuggestions = watch[0];
				    watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count-1;
				    return;
				  }
				} else if (terms[watch[0]].Type == TermType.Operator) {
				  // Text typed at a "/" or "^" first goes through a "*" insertion and then into
				  // the slot that insertion creates.
				  if (terms[watch[0]].Text == "/" || terms[watch[0]].Text == "^") {
				    Term times = new Term("*", TermType.Operator, 2);
				    InsertTerm(sessionProfile, placeholder, times, watch, sel, ref stateChanged, ref showSuggestions);
				    InsertTerm(sessionProfile, placeholder, ins, watch, sel, ref stateChanged, ref showSuggestions);
				    return;
				  }
				  // At the beginning of a unary operator, the text becomes its left operand and
				  // the operator turns binary with the same symbol. Example: typing "a" in front
				  // of [x, -] gives [a, x, -] with two arguments, and the cursor at a's last step.
				  if (terms[watch[0]].ArgsCount == 1 && watch[1] == -1) {
				    int bracketCount = 0;
				    // A bracket is added when the next term binds tighter than priority 9 and is
				    // not itself a bracket. bracketCount is 1 in that case, and the array grows by one
				    // more term.
				    if (watch[0] + 1 < terms.Length && terms[watch[0]].Type == TermType.Operator && Manager.MathMethods.Priority(terms[watch[0]+1].Text, sessionProfile.ArgumentsSeparator) < 9 && terms[watch[0]+1].Type != TermType.Bracket) {
				      bracketCount = 1;
				    }
				    // Layout: the terms before the operand, ins, the operand's span, the binary
				    // operator at index watch[0]+1, then the optional bracket and the rest. The
				    // copy loop first copies the old unary operator into that slot, and it is then
				    // overwritten.
				    Term[] newTerms = new Term[terms.Length + 1 + bracketCount];
				    int i = 0;
				    int k = painter.FirstElement(GetMemChild(watch[0], 0));
				    int l = k;
				    for (int j = 0;j<k;j++) newTerms[i++] = terms[j];
				    newTerms[i++] = ins;
				    for (;i<watch[0]+2;) newTerms[i++] = terms[k++];
				    newTerms[watch[0]+1] = new Term(terms[watch[0]].Text, TermType.Operator, 2);
				    if (bracketCount == 1) {
				      newTerms[i++] = new Term("(", TermType.Bracket, 1);
				    }
				    for (;i<newTerms.Length;) newTerms[i++] = terms[k++];
				    terms = newTerms;
				    watch[0] = l;
				    watch[1] = state.GetFor(ins, -1).Count-1;
				    return;
				  }
				}
			} else {
				// Outside text, a bracket, function or operator is placed structurally, and each
				// kind first ends any selection at its last term.
				if (ins.Type == TermType.Bracket) {
					bool selWasSet = sel[0] != -1 && sel[1] != -1;
					CollapseSelectionToEnd(watch, sel);
					// A "(" typed at the end of a non-empty variable, with no selection: a number
					// becomes the factor of a new bracket, [n, #, (, *], with the cursor on the
					// new placeholder. A name becomes a call with that name, its default arguments
					// (or one placeholder) replacing the variable, with the cursor on the first
					// argument.
					if (!selWasSet && terms[watch[0]].Type == TermType.Variable && terms[watch[0]].Text != "#" && watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count-1) {
						if (Manager.MathMethods.IsNumber(terms[watch[0]].Text)) {
							Term[] newTerms = new Term[terms.Length + 3];
							int i = 0;
							for (;i<=watch[0];i++) newTerms[i] = terms[i];
							watch[0] = i;
							newTerms[i++] = new Term(placeholder);
							newTerms[i++] = new Term("(", TermType.Bracket, 1);
							newTerms[i++] = new Term("*", TermType.Operator, 2);
							for (;i<newTerms.Length;i++) newTerms[i] = terms[i-3];
							watch[1] = 0;
							terms = newTerms;
						} else {
							string name = terms[watch[0]].Text;
							Term[] funcArgs = GetDefaultArgs(sessionProfile, new Term(terms[watch[0]].Text, TermType.Function, -1), false);
							if (funcArgs == null || funcArgs.Length == 0) funcArgs = new Term[]{new Term(placeholder)};
							Term[] newTerms = new Term[terms.Length + funcArgs.Length];
							int i = 0;
							for (;i<watch[0];i++) newTerms[i] = terms[i];
							int j = 0;
							for (;j<funcArgs.Length;j++) newTerms[i++] = new Term(funcArgs[j]);
							newTerms[i++] = new Term(name, TermType.Function, funcArgs.Length);
							for (;i<newTerms.Length;i++) newTerms[i] = terms[i-funcArgs.Length];
							terms = newTerms;
							watch[1] = 0;
						}
					} else {
						// Otherwise the bracket goes right after the cursor term, so in postfix
						// order it takes the cursor term's subtree as its argument.
						Term[] newTerms = new Term[terms.Length + 1];
						int i = 0;
						for (;i<=watch[0];i++) newTerms[i] = terms[i];
						newTerms[i++] = ins;
						for (;i<newTerms.Length;i++) newTerms[i] = terms[i-1];
						terms = newTerms;
					}
					return;
				}
				if (ins.Type == TermType.Function) {
					CollapseSelectionToEnd(watch, sel);
					// At the beginning of a unary operator, the function call becomes its left
					// operand and the operator turns binary, as typed text does above. The call
					// gets default arguments or placeholders, and the cursor goes to its first
					// term at 0.
					if (watch[1] == -1 && terms[watch[0]].Type == TermType.Operator && terms[watch[0]].ArgsCount == 1) {
						Term[] defArgs = GetDefaultArgs(sessionProfile, ins, false);
						if (defArgs == null || defArgs.Length == 0) {
							defArgs = new Term[ins.ArgsCount];
							for (int n=0;n<ins.ArgsCount;n++) {
								defArgs[n] = new Term(placeholder);
							}
						}
						int bracketCount = 0;
						if (watch[0] + 1 < terms.Length && terms[watch[0]].Type == TermType.Operator && Manager.MathMethods.Priority(terms[watch[0]+1].Text, sessionProfile.ArgumentsSeparator) < 9 && terms[watch[0]+1].Type != TermType.Bracket) {
							bracketCount = 1;
                        }
						Term[] newTerms = new Term[terms.Length + ins.ArgsCount + 1 + bracketCount];
						int i = 0;
						int j = 0;
						int k = painter.FirstElement(GetMemChild(watch[0], 0));
						int l = k;
						for (j = 0;j<k;j++) newTerms[i++] = terms[j];
						for (j=0;j<ins.ArgsCount;j++) newTerms[i++] = new Term(defArgs[j]);
						newTerms[i++] = ins;
						for (;i<=watch[0]+1+ins.ArgsCount;) newTerms[i++] = terms[k++];
						newTerms[watch[0]+1+ins.ArgsCount] = new Term(terms[watch[0]].Text, TermType.Operator, 2);
		                if (bracketCount == 1) {
                          newTerms[i++] = new Term("(", TermType.Bracket, 1);
					    }
		                for (;i<newTerms.Length;) newTerms[i++] = terms[k++];
						terms = newTerms;
						watch[0] = l;
						watch[1] = 0;
					} else {
						// Elsewhere the function is placed after the cursor term, which becomes
						// its first argument; defArgs[0] is therefore skipped and only the
						// remaining defaults are inserted.
						Term[] defArgs = GetDefaultArgs(sessionProfile, ins, false);
						if (defArgs == null || defArgs.Length == 0) {
							defArgs = new Term[ins.ArgsCount];
							for (int n=0;n<ins.ArgsCount;n++) {
								defArgs[n] = new Term(placeholder);
							}
						} else {
							// With defaults, the argument count is recomputed by walking the
							// postfix default list backwards: each term adds one, and a
							// non-variable first subtracts its own ArgsCount, leaving the number
							// of top-level subtrees. Example: for [x, 1, +, y], the running count
							// is 1 after y, 0 after +, 1 after 1 and 2 after x.
							int argCount = 0;
							for (int n=defArgs.Length-1;n>=0;n--) {
								if (defArgs[n].Type != TermType.Variable) argCount-=defArgs[n].ArgsCount;
								argCount++;
							}
							ins = new Term(ins.Text, ins.Type, argCount);
						}
						Term[] newTerms = new Term[terms.Length + defArgs.Length];
						int i = 0;
						for (;i<=watch[0];) {
							newTerms[i] = terms[i];
							i++;
						}
						for (int j=1;j<defArgs.Length;j++) {
							newTerms[i++] = new Term(defArgs[j]);
						}
						newTerms[i++] = ins;
						for (;i<newTerms.Length;i++) newTerms[i] = terms[i-defArgs.Length];
						// The cursor moves to the second argument at 0 when the first argument is
						// a non-empty term and further defaults follow.
						if (terms[watch[0]].Text != "#" && defArgs.Length > 1) {
							watch[0] += 1;
							watch[1] = 0;
						}
						terms = newTerms;
					}
					return;
				}
				if (ins.Type == TermType.Operator) {
					CollapseSelectionToEnd(watch, sel);
					int parId;
					// A binary operator typed inside a term attaches to the term that
					// FindParentForOperator picks; otherwise the operator attaches to the cursor
					// term's parent.
					if (watch[1] != -1 && !(ins.Type == TermType.Operator && ins.ArgsCount == 1)) {
						parId = painter.FindParentForOperator(sessionProfile, watch[0], ins, watch);
					} else {
						parId = painter.FindParent(watch[0]);
					}
					// A "$" marker left by DeleteBeyondTerm takes the typed operator's text. A
					// bracket is inserted after the left operand when that operand's priority is
					// below the new operator's and the new one is at most 8. Failing that, a
					// bracket is inserted right after the marker when the marker's priority is
					// below 8 and it is the last operand of an operator other than "/" and "^".
					if (terms[parId].Text == "$") {
						int side = GetMemChild(parId, 0);
						int lBrace = 0;

						if (TalviMex.Manager.MathMethods.Priority(terms[side].Text, sessionProfile.ArgumentsSeparator) < TalviMex.Manager.MathMethods.Priority(ins.Text, sessionProfile.ArgumentsSeparator) && TalviMex.Manager.MathMethods.Priority(ins.Text, sessionProfile.ArgumentsSeparator) <= 8) {
							lBrace = 1;
							watch[0]++;
						} else if (TalviMex.Manager.MathMethods.Priority(terms[parId].Text, sessionProfile.ArgumentsSeparator) < 8) {
							int fpId = painter.FindParent(parId);
							if (terms[fpId].Type == TermType.Operator && terms[fpId].Text != "/" && terms[fpId].Text != "^" && fpId != parId && parId == GetMemChild(fpId, terms[fpId].ArgsCount-1)) {
								lBrace = 1;
								side = parId;
								parId--;
							}
						}

						Term[] newTerms = new Term[terms.Length + lBrace];
						int i = 0;
						for (;i<=side;i++) {
							newTerms[i] = terms[i];
						}
						if (lBrace == 1) {
							newTerms[i++] = new Term("(", TermType.Bracket, 1);
						}
						for (;i<newTerms.Length;i++) {
							newTerms[i] = terms[i-lBrace];
						}
						// parId+lBrace is the marker's index after the optional bracket was added.
						newTerms[parId+lBrace].Text = ins.Text;
						terms = newTerms;
					} else {
						if (ins.ArgsCount == 1) {
							// A unary operator after a variable follows it in postfix order. For a
							// non-empty variable, the cursor moves onto the operator (at 0) for
							// "!", and also when the cursor was at the variable's beginning.
							if (terms[watch[0]].Type == TermType.Variable) {
								Term[] newTerms = new Term[terms.Length + 1];
								int i = 0;
								for (;i<=watch[0];i++) newTerms[i] = terms[i];
								newTerms[i++] = ins;
								for (;i<newTerms.Length;i++) newTerms[i] = terms[i-1];
								terms = newTerms;
							
								if (terms[watch[0]].Text != "#" && ins.Text == "!") {
									watch[0] += 1;
									watch[1] = 0;
								} else if (terms[watch[0]].Text != "#" && watch[1] == -1) {
									watch[0] += 1;
								}
							} else {
								// After a non-variable term at position 0, the operator simply
								// follows it.
								if (watch[1] == 0) {
									Term[] newTerms = new Term[terms.Length + 1];
									int i = 0;
									for (;i<=watch[0];i++) newTerms[i] = terms[i];
									newTerms[i++] = ins;
									for (;i<newTerms.Length;i++) newTerms[i] = terms[i-1];
									terms = newTerms;
								} else if (watch[1] == -1) {
									{
										// At the beginning of a binary operator other than "/",
										// any unary operator except "+" applies to the whole
										// bracketed subtree. Typing "-" at [a, b, +] gives [a, b,
										// +, (, -], with the cursor at the new operator's
										// beginning.
										if (ins.Text != "+" && terms[watch[0]].Type == TermType.Operator && terms[watch[0]].Text != "/" && terms[watch[0]].ArgsCount == 2) {
											Term[] newTerms = new Term[terms.Length + 2];
											int i = 0;
											int leftPos = painter.FirstElement(watch[0]);
											for (;i<leftPos;i++) newTerms[i] = terms[i];
											for (int j=leftPos;j<=watch[0];) {
												newTerms[i++] = terms[j++];
											}
											newTerms[i++] = new Term("(", TermType.Bracket, 1);
											int braceRightPos = i;
											newTerms[i++] = ins;
											for (int j=watch[0]+1;j<terms.Length;j++) {
												newTerms[i++] = terms[j];
											}
											watch[0] = braceRightPos;
											watch[1] = -1;
											terms = newTerms;
											return;
										}
									}
									// Otherwise the operator goes right after the cursor's
									// subtree, and the cursor moves onto it at its beginning.
									Term[] newTerms2 = new Term[terms.Length + 1];
									int i2 = 0;
									int leftPos2 = painter.FirstElement(watch[0]);
									for (;i2<leftPos2;i2++) newTerms2[i2] = terms[i2];
									int l2;
									for (int j=leftPos2;j<=watch[0];) {
										newTerms2[i2++] = terms[j++];
									}
									l2 = i2;
									newTerms2[i2++] = ins;
									for (int j=watch[0]+1;j<terms.Length;j++) {
										newTerms2[i2++] = terms[j];
									}
									watch[0] = l2;
									watch[1] = -1;
									terms = newTerms2;
								}
							}
						} else if (ins.ArgsCount == 2) {
							#pragma warning disable 618
							// For a function, or for a variable at position 0, a unit or absolute
							// term gets its step shifted down again.
							if (terms[watch[0]].Type == TermType.Function || (terms[watch[0]].Type == TermType.Variable && watch[1] == 0)) {
								if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text)) watch[1]--;
							}
							#pragma warning restore 618
						
							if (terms[watch[0]].Type == TermType.Variable) {
								int j;
								List<string> values = TermsConverter.GetManager(sessionProfile, true).GetList(terms[watch[0]].Text, out j);
								// Inside a variable's text, the text is split after the cursor
								// step into the two operands of the new operator. Example: "abc"
								// at step 1 with "*" gives [ab, c, *], with the cursor at the
								// beginning of c.
								if (watch[1] != -1 && watch[1] < values.Count-1) {
									Term[] newTerms = new Term[terms.Length + 2];
									int i = 0;
									for (;i<watch[0];i++) newTerms[i] = terms[i];
									string strHeadText = string.Empty;
									string strTailText = string.Empty;
									for (int k=0;k<values.Count;k++) {
										if (k<=watch[1]) {
											strHeadText += values[k];
										} else {
											strTailText += values[k];
										}
									}
									newTerms[i++] = new Term(strHeadText, TermType.Variable, 0);
									newTerms[i++] = new Term(strTailText, TermType.Variable, 0);
									newTerms[i++] = ins;
									for (;i<newTerms.Length;i++) newTerms[i] = terms[i-2];
									watch[0]+=1;
									watch[1] = -1;
									terms = newTerms;
								} else if (watch[1] == values.Count-1) {
									Term[] newTerms = new Term[terms.Length + 2];
									int i = 0;
									for (;i<watch[0];i++) newTerms[i] = terms[i];
									newTerms[i++] = terms[watch[0]];
									newTerms[i++] = new Term(placeholder);
									newTerms[i++] = ins;
									for (;i<newTerms.Length;i++) newTerms[i] = terms[i-2];
									if (terms[watch[0]].Text != "#") {
										watch[0] += 1;
										watch[1] = 0;
									}
									terms = newTerms;
								} else if (watch[1] == -1) {
									Term[] newTerms = new Term[terms.Length + 2];
									int i = 0;
									for (;i<watch[0];i++) newTerms[i] = terms[i];
									newTerms[i++] = new Term(placeholder);
									newTerms[i++] = terms[watch[0]];
									newTerms[i++] = ins;
									for (;i<newTerms.Length;i++) newTerms[i] = terms[i-2];
									terms = newTerms;
								}
							} else if (terms[watch[0]].Type == TermType.Function && painter.IsCommonFunction(watch[0]) && terms[watch[0]].ArgsCount == 1 && watch[1] < state.GetFor(terms[watch[0]], watch[1]).Count && watch[1] > -1) {
								if (watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count-1) {
									int tmpLBrace = painter.FirstElement(GetMemChild(watch[0], 0));
									Term[] newTerms = new Term[terms.Length + 2];
									int i = 0;
									for (;i<tmpLBrace;i++) {
										newTerms[i] = terms[i];
									}
									newTerms[i++] = new Term(terms[watch[0]].Text, TermType.Variable, 0);
									int lBrace;
									int tmp2LBrace = tmpLBrace;
									for (;tmp2LBrace<watch[0];) {
										newTerms[i++] = terms[tmp2LBrace++];
									}
									lBrace = i;
									newTerms[i++] = new Term("(", TermType.Bracket, 1);
									newTerms[i++] = ins;
									for (int j=watch[0]+1;j<terms.Length;j++) {
										newTerms[i++] = terms[j];
									}
									terms = newTerms;
									watch[0] = lBrace;
									watch[1] = 0;
									return;
								}
							} else {
								// At position 0, or just after a function name, the cursor term's
								// subtree becomes the left operand and a new "#" the right one,
								// with the cursor on that placeholder.
								if ((watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count && terms[watch[0]].Type == TermType.Function) || watch[1] == 0) {
								    // Exception at position 0 of an operator: for "^", or for "*"
								    // or "†" typed after an operator other than "/", "*", "†", "^"
								    // and unary "-", the subtree is first wrapped in a bracket.
								    // The new operator then takes the whole bracketed expression
								    // as its left operand.
								    if (terms[watch[0]].Type == TermType.Operator && watch[1] == 0 &&
							      	    (ins.Text == "^"
							      	    || ((ins.Text == "*" || ins.Text == "†") &&
             	      	                (terms[watch[0]].Text != "/" && terms[watch[0]].Text != "*" && terms[watch[0]].Text != "†" && terms[watch[0]].Text != "^")
          	      	                    && (terms[watch[0]].ArgsCount != 1 || !(terms[watch[0]].Text == "-"))))) {
							      	    Term[] newTerms = new Term[terms.Length + 3];
							      	    int i = 0;
							      	    for (;i<=watch[0];i++) {
							      	    	newTerms[i] = terms[i];
							      	    }
								        newTerms[i++] = new Term("(", TermType.Bracket, 1);
								        watch[0] = i;
								        newTerms[i++] = new Term(placeholder);
								        newTerms[i++] = ins;
								        for (;i<newTerms.Length;i++) {
									        newTerms[i] = terms[i-3];
								        }
								        watch[1] = 0;
								        terms = newTerms;
							      	    return;
							        }
								Term[] newTerms2 = new Term[terms.Length + 2];
								int i2 = 0;
								for (;i2<=watch[0];i2++) {
									newTerms2[i2] = terms[i2];
								}
								watch[0] = i2;
								newTerms2[i2++] = new Term(placeholder);
								newTerms2[i2++] = ins;
								for (;i2<newTerms2.Length;i2++) {
									newTerms2[i2] = terms[i2-2];
								}
								watch[1] = 0;
								terms = newTerms2;
							    } else {
								// At the beginning of a term, a new "#" becomes the left operand.
								// For operators other than "+", "/" and "^" typed before a binary
								// term other than "/", the term's subtree is bracketed too: typing
								// "*" at [a, b, +] gives [#, a, b, +, (, *]. The cursor goes to
								// the placeholder at 0.
								if (watch[1] == -1) {
									{
										if (ins.Text != "+" && ins.Text != "/" && ins.Text != "^" && terms[watch[0]].Text != "/" && terms[watch[0]].ArgsCount == 2) {
											Term[] newTerms = new Term[terms.Length + 3];
											int i = 0;
											int leftPos = painter.FirstElement(watch[0]);
											for (;i<leftPos;i++) newTerms[i] = terms[i];
											newTerms[i++] = new Term(placeholder);
											for (int j=leftPos;j<=watch[0];) {
												newTerms[i++] = terms[j++];
											}
											newTerms[i++] = new Term("(", TermType.Bracket, 1);
											newTerms[i++] = ins;
											for (int j=watch[0]+1;j<terms.Length;j++) {
												newTerms[i++] = terms[j];
											}
											watch[0] = leftPos;
											watch[1] = 0;
											terms = newTerms;
											return;
										}
									}
									Term[] newTerms2 = new Term[terms.Length + 2];
									int i2 = 0;
									int leftPos2 = painter.FirstElement(watch[0]);
									for (;i2<leftPos2;i2++) newTerms2[i2] = terms[i2];
									newTerms2[i2++] = new Term(placeholder);
									for (int j=leftPos2;j<=watch[0];) {
										newTerms2[i2++] = terms[j++];
									}
									newTerms2[i2++] = ins;
									for (int j=watch[0]+1;j<terms.Length;j++) {
										newTerms2[i2++] = terms[j];
									}
									watch[0] = leftPos2;
									watch[1] = 0;
									terms = newTerms2;
								}
							    }
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Puts ins in front of the cursor term's subtree as a multiplier, giving [ins, subtree...,
		/// *]. Example: with the cursor on sin in [x, sin], typing 2 gives [2, x, sin, *], with the
		/// cursor on 2 at 0.
		/// </summary>
		private void InsertFactorBefore(MathPainter painter, Term ins, int[] watch) {
			Term[] newTerms = new Term[terms.Length + 2];
			int i = 0;
			int leftPos = painter.FirstElement(watch[0]);
			for (;i<leftPos;i++) {
				newTerms[i] = terms[i];
			}
			newTerms[i++] = ins;
			int j = leftPos;
			for (;j<=watch[0];) {
				newTerms[i++] = terms[j++];
			}
			newTerms[i++] = new Term("*", TermType.Operator, 2);
			int x = watch[0] + 1;
			for (;x<terms.Length;) {
				newTerms[i++] = terms[x++];
			}
			watch[0] = leftPos;
			watch[1] = 0;
			terms = newTerms;
		}
		/// <summary>
		/// Turns value into the term that InsertTerm should splice. Exponent shortcuts, argument
		/// separators and matrices are applied to the array here instead, and the method returns
		/// Term.Empty so that InsertManager stops. Term.Empty is also the result when a separator
		/// finds no function to extend.
		/// </summary>
		private Term CreateInsertedTerm(SessionProfile sessionProfile, string value, Term placeholder, int[] watch, int[] sel)
		{
			Term ins = Term.Empty;
			if (value == "(") {
				StopRename();
				ins = new Term("(", TermType.Bracket, 1);
			} else if (Manager.MathMethods.Priority(value, sessionProfile.ArgumentsSeparator) <= 11 && value != sessionProfile.ArgumentsSeparator.ToString()) {
				StopRename();
				int argsCount = 2;
				if (value == "!" || value == "¬") {
					argsCount = 1;
				} else if ((value == "+" || value == "-" || value == "∓" || value == "±")
						&& sel[0] == -1 && sel[1] == -1
						&& (watch[1] == -1 || terms[watch[0]].Type == TermType.Variable && terms[watch[0]].Text == "#")) {
					argsCount = 1;
				}
				ins = new Term(value, TermType.Operator, argsCount);
			} else if (value.StartsWith("^") && value != "^") {
				StopRename();
				CollapseSelectionToEnd(watch, sel);
				string exponent = value.TrimStart(new char[]{'^'});
				if (exponent.StartsWith("-")) {
					exponent = exponent.TrimStart(new char[]{'-'});
					if (terms[watch[0]].Type == TermType.Operator) {
						Term[] newTerms = new Term[terms.Length + 4];
						int i = 0;
						for (;i<=watch[0];) {
							newTerms[i] = terms[i];
							i++;
						}
						newTerms[i++] = new Term("(", TermType.Bracket, 1);
						newTerms[i++] = new Term(exponent, TermType.Variable, 0);
						newTerms[i++] = new Term("-", TermType.Operator, 1);
						newTerms[i++] = new Term("^", TermType.Operator, 2);
						for (;i<newTerms.Length;i++) newTerms[i] = terms[i-4];
						watch[0]+=4;
						watch[1] = 0;
						terms = newTerms;
					} else {
						Term[] newTerms = new Term[terms.Length + 3];
						int i = 0;
						for (;i<=watch[0];) {
							newTerms[i] = terms[i];
							i++;
						}
						newTerms[i++] = new Term(exponent, TermType.Variable, 0);
						newTerms[i++] = new Term("-", TermType.Operator, 1);
						newTerms[i++] = new Term("^", TermType.Operator, 2);
						for (;i<newTerms.Length;i++) newTerms[i] = terms[i-3];
						watch[0]+=3;
						watch[1] = 0;
						terms = newTerms;
					}
				} else {
					if (terms[watch[0]].Type == TermType.Operator) {
						Term[] newTerms = new Term[terms.Length + 3];
						int i = 0;
						for (;i<=watch[0];) {
							newTerms[i] = terms[i];
							i++;
						}
						newTerms[i++] = new Term("(", TermType.Bracket, 1);
						newTerms[i++] = new Term(exponent, TermType.Variable, 0);
						newTerms[i++] = new Term("^", TermType.Operator, 2);
						for (;i<newTerms.Length;i++) newTerms[i] = terms[i-3];
						watch[0] += 3;
						watch[1] = 0;
						terms = newTerms;
					} else {
						Term[] newTerms = new Term[terms.Length + 2];
						int i = 0;
						for (;i<=watch[0];) {
							newTerms[i] = terms[i];
							i++;
						}
						newTerms[i++] = new Term(exponent, TermType.Variable, 0);
						newTerms[i++] = new Term("^", TermType.Operator, 2);
						for (;i<newTerms.Length;i++) newTerms[i] = terms[i-2];
						watch[0] += 2;
						watch[1] = 0;
						terms = newTerms;
					}
				}
			} else {
				// The argument separator outside text adds an argument. It climbs from the cursor
				// until it meets a function, then inserts a "#" after the child holding the
				// cursor, or before that child's subtree when the cursor is at a beginning. The
				// function's argument count rises by one and the cursor goes to the new slot; the
				// climb ends when the parent index equals the child's.
				if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == sessionProfile.ArgumentsSeparator.ToString()) {
					int parent = painter.FindParent(watch[0]);
					int child = watch[0];
					while(parent != child) {
						if (terms[parent].Type == TermType.Function) {
							Term[] newTerms = new Term[terms.Length+1];
							if (watch[1] == -1) {
								child = painter.FirstElement(child) - 1;
							}
							int j = 0;
							for (;j<=child;j++) newTerms[j] = terms[j];
							// A resizable function grows only when it has more than two arguments
							// and its last two terms are a "1" and a number; the number is then
							// incremented, so "2" and "1" become "3" and "1". Otherwise nothing is
							// inserted.
							if (TalviMex.Manager.GlobalProfile.IsResizableFunction(terms[parent].Text)) {
								if (terms[parent].ArgsCount > 2 && ((terms[parent - 1].Text == "1" && char.IsDigit(terms[parent-2].Text[0])) || (terms[parent - 2].Text == "1" && char.IsDigit(terms[parent-1].Text[0])))) {
									int k = terms[parent-1].Text == "1" ? 2 : 1;
									terms[parent-k].Text = (Convert.ToInt32(terms[parent-k].Text) + 1).ToString();
								} else {
									break;
								}
							}
							watch[0] = j;
							watch[1] = 0;
							newTerms[j++] = new Term(placeholder);
							for (;j<newTerms.Length;j++) newTerms[j] = terms[j-1];
							// The function moves up by one index because of the inserted slot.
							newTerms[parent+1] = new Term(terms[parent].Text, terms[parent].Type, terms[parent].ArgsCount+1);
							terms = newTerms;
							break;
						}
						child = parent;
						parent = painter.FindParent(parent);
					}
				} else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value != "(" && value != ")" && value.TrimEnd(new char[]{sessionProfile.ArgumentsSeparator}).EndsWith("(")) {
					StopRename();
					string func = value.TrimEnd(new char[]{sessionProfile.ArgumentsSeparator}).TrimEnd(new char[]{'('});
					int args = value.Split(new char[]{'('})[1].Length + 1;
					ins = new Term(func, TermType.Function, args);
				} else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value.StartsWith(TalviMex.Manager.Functions.Mat + "(") && value.EndsWith(")")) {
					// A matrix request: for a value of Functions.Mat followed by "(2;3)", r is 2
					// and c is 3. The call is laid out as r*c element slots, then r and c, then
					// the function with r*c+2 arguments.
					int r = Convert.ToInt32(value.Split(new char[]{'(', ';', ','})[1]);
					int c = Convert.ToInt32(value.Split(new char[]{';', ',', ')'})[1]);
					// At a unary operator's beginning, the matrix becomes its left operand as
					// function calls do above, with the size terms written into the last two
					// slots.
					if (watch[1] == -1 && terms[watch[0]].Type == TermType.Operator && terms[watch[0]].ArgsCount == 1) {
						int bracketCount = 0;
						if (watch[0] + 1 < terms.Length && terms[watch[0]].Type == TermType.Operator && Manager.MathMethods.Priority(terms[watch[0]+1].Text, sessionProfile.ArgumentsSeparator) < 9 && terms[watch[0]+1].Type != TermType.Bracket) {
							bracketCount = 1;
						}
						Term[] newTerms = new Term[terms.Length + r*c + 2 + 1 + bracketCount];
						int i = 0;
						int j = 0;
						int k = painter.FirstElement(GetMemChild(watch[0], 0));
						int l = k;
						for (j = 0;j<k;j++) newTerms[i++] = terms[j];
						for (j = 0;j<r*c+2;j++) newTerms[i++] = new Term(placeholder);
						newTerms[i-2].Text = r.ToString();
						newTerms[i-1].Text = c.ToString();
						newTerms[i++] = new Term(TalviMex.Manager.Functions.Mat, TermType.Function, r*c+2);
						for (;i<=watch[0]+1+r*c+2;) newTerms[i++] = terms[k++];
						newTerms[watch[0]+1+r*c+2] = new Term(terms[watch[0]].Text, TermType.Operator, 2);
	                    if (bracketCount == 1) {
                          newTerms[i++] = new Term("(", TermType.Bracket, 1);
				        }
	                    for (;i<newTerms.Length;) newTerms[i++] = terms[k++];
						terms = newTerms;
						watch[0] = l;
						watch[1] = 0;
					} else {
						// Elsewhere the cursor term, or the end of a non-empty selection, becomes
						// the first element, so only r*c-1 placeholders are added.
						bool selIsNotEmpty = sel[0] != -1 && sel[1] != -1 && sel[0] != sel[1];
						int child = selIsNotEmpty ? sel[1] : watch[0];
						Term[] newTerms = new Term[terms.Length + r*c + 2];
						int i = 0;
						for (;i<=child;i++) newTerms[i] = terms[i];
						for (int j=1;j<r*c;j++) {
							newTerms[i++] = new Term(placeholder);
						}
						newTerms[i++] = new Term(r.ToString(), TermType.Variable, 0);
						newTerms[i++] = new Term(c.ToString(), TermType.Variable, 0);
						newTerms[i++] = new Term(TalviMex.Manager.Functions.Mat, TermType.Function, r*c+2);
						for (;i<newTerms.Length;i++) newTerms[i] = terms[i-(r*c+2)];
						terms = newTerms;
						if (selIsNotEmpty) watch[1] = 0;
					}
				} else {
					// Any other value ending in the separator, "(" or ")" becomes a function named
					// by the text before "(", with one argument per separator-delimited piece;
					// "f(a;b)" with ";" gives 2. Anything else is a variable.
					if (value != sessionProfile.ArgumentsSeparator.ToString() && value != "(" && value != ")" && (value.EndsWith(sessionProfile.ArgumentsSeparator.ToString()) || value.EndsWith("(")  || value.EndsWith(")"))) {
						ins = new Term(value.Split(new char[]{'('})[0], TermType.Function, value.Split(new char[]{sessionProfile.ArgumentsSeparator}).Length);
					} else {
						ins = new Term(value, TermType.Variable, 0);
					}
				}
			}
			return ins;
		}
		
		/// <summary>
		/// Kind of change reported by Insert; VisualChange is set only for a line break.
		/// </summary>
		public enum ChangeType
		{
			NoChanges,
			VisualChange,
			SemanticChange
		}
	}
}
