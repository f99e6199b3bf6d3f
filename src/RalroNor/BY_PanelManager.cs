/*
 * Stacks UI panels opened under the "CenterAnchor" and "AutoPopAnchor" objects by giving each
 * newly shown panel a higher depth than the last. Check finds the panel sitting directly under an
 * anchor, raises that anchor's running depth by gapDepth on a show, and numbers the panel and its
 * child panels consecutively from there. Close lowers the running depth again and resets it when
 * the anchor has no active panel left. Counters and cached anchors are statics shared by all
 * panels; Reset restores them.
 */
using System;
using RalroNor.UITool;
using UnityEngine;


namespace RalroNor {
	public class BY_PanelManager {
		private static int centerPanelDepth = centerPanelDepthDefault;
		private static int popPanelDepth = popPanelDepthDefault;
		private static bool useSortingOrder = true;

		private static Transform centerAnchor = null;
		private static Transform autoPopAnchor = null;

		private const int panelStartDepth = 1000;
		private const int popPanelDepthDefault = 4000;
		private const int centerPanelDepthDefault = 9000;

		private const int gapDepth = 100;
		private const int topGapDepth = 1000;

		public static void Reset()
		{
			centerPanelDepth = centerPanelDepthDefault;
			popPanelDepth = popPanelDepthDefault;

			centerAnchor = null;
			autoPopAnchor = null;
		}
		
		public static void Check(Transform panelRootTransform, bool isShow = false)
		{
			if (!useSortingOrder) { return; }
			if (panelRootTransform == null || !panelRootTransform.gameObject.activeSelf) { return; }
			if (!CheckScene()) { return; }

			// Anchors are found by name once and cached; without a centre anchor the lookup
			// repeats each call and Check does nothing.
			if (centerAnchor == null)
			{
				var tmpObj = GameObject.Find("CenterAnchor");
				if (tmpObj != null) centerAnchor = tmpObj.transform;

				tmpObj = GameObject.Find("AutoPopAnchor");
				if (tmpObj != null) autoPopAnchor = tmpObj.transform;
			}
			if (centerAnchor == null) { return; }

			// Walks up at most about ten parents to the transform directly under an anchor, giving
			// up at a UIRoot or the hierarchy top.
			var nloop = 0;
			var isCenter = true;
			var parentTrans = panelRootTransform;
			while (true)
			{
				nloop++;

				var panelPT = parentTrans.parent;
				if (panelPT)
				{
					if (panelPT == centerAnchor)
					{
						isCenter = true;
						break;
					}
					
					if (panelPT == autoPopAnchor)
					{
						isCenter = false;
						break;
					}
				}
				
				parentTrans = panelPT;

				if (!parentTrans || nloop > 10 || parentTrans.GetComponent<UIRoot>()) { return; }
			}

			if (!parentTrans || !parentTrans.gameObject.activeSelf) { return; }

			var parentTransParent = parentTrans.parent;
			if (parentTransParent != centerAnchor && parentTransParent != autoPopAnchor) { return; }

			var panel = parentTrans.GetComponent<UIPanel>();
			if (panel == null) { return; }

			var panels = GetPanels(panel);
			var childPanelCount = panels.Length;
			if (childPanelCount < 1) { return; }

			var depath = popPanelDepth;
			if (isCenter)
			{
				depath = centerPanelDepth;
			}

			// A show counts only when the given transform itself sits directly under an anchor;
			// otherwise the panels are just renumbered.
			if (isShow)
			{
				var panelTransformParent = panelRootTransform.parent;
				isShow = panelTransformParent == centerAnchor || panelTransformParent == autoPopAnchor;
			}

			if (isShow)
			{
				// First centre panel: 9000 + 100 = 9100, kept as the counter; a Top panel then
				// goes to 10100, a Down panel mirrors below the default to 8900.
				depath += gapDepth;
				if (isCenter)
				{
					centerPanelDepth = depath;
				}
				else
				{
					popPanelDepth = depath;
				}

				var basePanel = panel.GetComponent<BY_BasePanelNew>();
				if (basePanel != null)
				{
					if (basePanel.showPanelInLayer == ShowPanelInLayer.Top)
					{
						depath += topGapDepth;
					}
					else if (basePanel.showPanelInLayer == ShowPanelInLayer.Down)
					{
						var _depthDefault = popPanelDepthDefault;
						if (isCenter)
						{
							_depthDefault = centerPanelDepthDefault;
						}

						var _gap = depath - _depthDefault;
						depath = _depthDefault - _gap;
					}
				}
				
				var pos = panel.transform.localPosition;
				// Integer division: depth 9100 gives z = -910.
				pos.z = -depath / 10;
				panel.transform.localPosition = pos;
			}
			else
			{
				// Without a show, a depth already above 1000 is kept so the existing order
				// survives.
				if (panel.depth > topGapDepth)
				{
					depath = panel.depth;
				}
			}

			var rootOldDepth = panel.depth;
			if (rootOldDepth < topGapDepth)
			{
				rootOldDepth = depath;
			}

			foreach (var childPanel in panels)
			{
				ChangeDepthAndSortOrder(childPanel, depath++, childPanelCount, rootOldDepth);
			}
		}

		public static void Close(Transform panelTarget)
		{
			if (!useSortingOrder) { return; }
			if (panelTarget == null) { return; }
			if (!CheckScene()) { return; }

			var panel = panelTarget.GetComponent<UIPanel>();
			if (panel == null) { return; }

			var panelTransformParent = panelTarget.parent;
			// Only closing the top panel steps its anchor's counter back, never below the default.
			if (panelTransformParent == centerAnchor)
			{
				if (panel.depth == centerPanelDepth)
				{
					centerPanelDepth = Math.Max(centerPanelDepth - gapDepth, centerPanelDepthDefault);
				}

				if (CheckParentNode(centerAnchor))
				{
					centerPanelDepth = centerPanelDepthDefault;
				}
			}
			else if (panelTransformParent == autoPopAnchor)
			{
				if (panel.depth == popPanelDepth)
				{
					popPanelDepth = Math.Max(popPanelDepth - gapDepth, popPanelDepthDefault);
				}
				
				if (CheckParentNode(autoPopAnchor))
				{
					popPanelDepth = popPanelDepthDefault;
				}
			}
		}

		private static bool CheckParentNode(Transform target)
		{
			if (target == null) { return false; }

			foreach (Transform pnode in target)
			{
				if (pnode.gameObject.activeSelf)
				{
					if (pnode.GetComponent<UIPanel>() != null)
					{
						return false;
					}
				}
			}

			return true;
		}
		
		
		private static bool CheckScene()
		{
			return false;
		}

		private static UIPanel[] GetPanels(UIPanel root)
		{
			// Each panel's first depth is saved once in originDepth (-1 = unset), so renumbering
			// keeps root first and children in their original order.
			var panels = root.GetComponentsInChildren<UIPanel>(true);
			if (panels.Length > 1)
			{
				Array.Sort(panels, (a, b) =>
				{
					if (a.originDepth == -1)
					{
						a.originDepth = a.depth;
					}

					if (b.originDepth == -1)
					{
						b.originDepth = b.depth;
					}

					if (a == root) { return -1; }
					if (b == root) { return 1; }
					if (a.originDepth > b.originDepth) { return 1; }
					if (a.originDepth < b.originDepth) { return -1; }
					return 0;
				});
			}

			return panels;
		}

		private static void ChangeDepthAndSortOrder(UIPanel panel, int depath, int childPanelCount, int rootOldDepth)
		{
			if (!useSortingOrder)
			{
				return;
			}

			panel.depth = depath;
		}

		private static int GetSortingOrder(int sortingOrder, int childPanelCount, int tmpDepth)
		{
			if (sortingOrder >= topGapDepth)
			{
				sortingOrder -= tmpDepth;
				if (sortingOrder < 0) { sortingOrder = 0; }
				else { sortingOrder += childPanelCount; }
			}
			else if (sortingOrder >= gapDepth - childPanelCount - 1)
			{
				sortingOrder = gapDepth - childPanelCount - 1;
			}

			return sortingOrder;
		}
	}
}
