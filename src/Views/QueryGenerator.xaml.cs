/*
 * Edits a search query as a flat list of rows that stands for a tree: a group start row, its child
 * statements and subgroups, then its group end row, with each row's parent giving the nesting. The
 * constructor parses the starting query and Init and AddExpression fill that list through the
 * AddGroup and TryAddStatement helpers. The Add and Remove buttons then insert statements, wrap
 * them in subgroups or collapse groups that are left empty or hold one child. OK walks the list
 * back into a search expression and stores its text in Query. Input errors are kept in one shared
 * dictionary that HasNoErrors reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using TorroNix.QueryItems;
using MelnoTec.Common;
using MelnoTec.DMS;
using DevExpress.Xpf.Core;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Views{
	/// <summary>
	///     Interaction logic for QueryGenerator.xaml
	/// </summary>
	partial class QueryGenerator : ThemedWindow, System.ComponentModel.INotifyPropertyChanged {
		private readonly IParentWindow _parent;
		private readonly SearchExpressionVersion _version;

		/// <summary>
		/// Rows in display order, bound to the list view; a group's start row always comes before
		/// its children, which GetExpression relies on.
		/// </summary>
		private readonly ObservableCollection<QuerySon> _controls = new ObservableCollection<QuerySon>();
		public ObservableCollection<QuerySon> Controls => _controls;

		// User-defined filter expression. 
		private string _initialQuery;

		// A tree model for all search options as a collection.
		private QueryFieldGroup _rootGroup;

		/// <summary>
		/// Error flags keyed by input control name, shared with the input control factory; any
		/// change re-raises HasNoErrors.
		/// </summary>
		private ObservableDictionary<string, bool> _error = new ObservableDictionary<string, bool>();

		private Dictionary<string, string> _fieldNames;

		private Dictionary<string, QueryField> _fields;

		private int statementFieldMinWidth = 180;

		private int statementFieldMaxWidth = 280;

		private InputControlFactory _inputControlFactory;

		public IEnumerable<QueryFieldItem> FieldMenu => _rootGroup.Children;

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName) {
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		private IParentWindow Parent() => _parent;


		// Initializes a new instance of the QueryGenerator class with the specified version, fields and query.
		public QueryGenerator(IParentWindow parent,  SearchExpressionVersion version, QueryFieldGroup rootGroup,
            Dictionary<string, string> fieldNames, Dictionary<string, QueryField> fields ,string query)
		{
			InitializeComponent();
			_version = version;
			// The given parent is used only for the first parse warning; later messages are owned
			// by this window.
			_parent = new WpfParentWindow(this);
			_initialQuery = query;
			_rootGroup = rootGroup;
			_fieldNames = fieldNames;
			_fields = fields;
			listView.ItemsSource = Controls;
			_error.CollectionChanged += _error_CollectionChanged;
			_inputControlFactory = new InputControlFactory(_error);
			Init(query, parent);
			QueryGroupModel.AddtitionalOffset = 40;
		}

		private void _error_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
			OnPropertyChanged("HasNoErrors");
		}

		#region Init

		// Initialize the statements from the specified query.
		// Called by the constructor and on reset.
		private void Init(string query, IParentWindow parent) {
			// Any failure leaves expression null, so the dialog starts with one blank statement.
			SearchExpression expression = null;
			try {
				expression = SearchExpression.Parse(query, this._fieldNames);
			}
			catch (SearchException) {
				Message.Warning(parent, tr._("Fehlerhaftes Suchkriterium gefunden; Der Abfragegenerator wird den Ursprünglichen Abfragetext löschen (Korrigieren Sie die Abfrage mit dem Abfragegenerator)."));
				// Clearing the stored query makes Reset start blank as well, instead of parsing
				// the broken text again.
				this._initialQuery = string.Empty;
			}
			if (expression == null) {
				// The statement has no parent here, so TryAddStatement wraps it in a root group at
				// index 0.
				this.TryAddStatement(new QueryStatementModel(this._version, null, this._fields[string.Empty], this._inputControlFactory), 0);
				return;
			}
			this.AddExpression(expression, false, null);
		}

		/// <summary>
		/// Negation is pushed down to the leaves instead of being kept as a row: inside a Not, And
		/// becomes an Or group and Or becomes an And group, so not (a and b) is shown as (not a) or
		/// (not b).
		/// </summary>
		private void AddExpression(SearchExpression expression, bool isNot, QueryGroupModel parent) {
			if (expression is SearchExpression.And) {
				QueryGroupModel group = new QueryGroupModel(parent);
				group.Op = (isNot? QueryGroup.Operation.Or : QueryGroup.Operation.And);
				AddGroup(group);
				foreach (SearchExpression inner in ((SearchExpression.And)expression).Inner) {
					AddExpression(inner, isNot, group);
				}
				return;
			}
			if (expression is SearchExpression.Or) {
				QueryGroupModel group = new QueryGroupModel(parent);
				group.Op = (isNot ? QueryGroup.Operation.And : QueryGroup.Operation.Or);
				AddGroup(group);
				foreach (SearchExpression inner in ((SearchExpression.Or)expression).Inner) {
					AddExpression(inner, isNot, group);
				}
				return;
			}
			if (expression is SearchExpression.Var || expression is SearchExpression.Metadata) {
				QueryStatementModel model = QueryStatementModel.Convert(this._version, parent, this._fields, expression, isNot, this._fieldNames, this._inputControlFactory);
				TryAddStatement(model);
				return;
			}
			if (expression is SearchExpression.Not) {
				this.AddExpression(((SearchExpression.Not)expression).Inner, !isNot, parent);
			}
		}

		/// <summary>
		/// Appends the statement as the last child of its parent, by inserting it just before that
		/// group's end row.
		/// </summary>
		private void TryAddStatement(QueryStatementModel model) {
			int newIndex = 0;
			if (model.GetParent() != null) {
				newIndex = Controls.IndexOf(Controls.Where(i => i is QueryGroupEndModel && i.GetParent() == model.GetParent()).FirstOrDefault());
			}
			TryAddStatement(model, newIndex);
		}

		/// <summary>
		/// A statement without a parent gets a new root group; the index is moved past the new
		/// group start so the statement lands inside it.
		/// </summary>
		private void TryAddStatement(QueryStatementModel model, int newIndex) {			
			if (model.GetParent() == null) {
				QueryGroupModel group = new QueryGroupModel(null);
				AddGroup(group, newIndex);
				newIndex++;
				model.Parent = group;
			}
			this.Controls.Insert(newIndex, model);
		}

		#endregion Init

		#region Properties

		/// <summary>
		/// True once there is more than one statement, which decides whether Add wraps the clicked
		/// statement in a subgroup.
		/// </summary>
		public bool IsNotOnly => Controls.Where(c => c is QueryStatementModel).Count() > 1;

		/// Add a new group node to the tree
		private void AddGroup(QueryGroupModel group) {
			int newIndex = 0;
            if (group.GetParent() != null) {
            newIndex = Controls.IndexOf(Controls.Where(i => i is QueryGroupEndModel && i.GetParent() == group.GetParent()).FirstOrDefault());
			} else {
				// A root group goes just before the last row, or at 0 in an empty list.
				newIndex = Math.Max(0, Controls.Count - 1); //append to list
			}
			AddGroup(group, newIndex);
		}
		/// <summary>
		/// Inserts the group start, then places its end row before the next row that shares the
		/// group's parent (a sibling or the parent's end row); rows already moved into the group
		/// are skipped, so the new group wraps them.
		/// </summary>
		private void AddGroup(QueryGroupModel group, int newIndex) {
			Controls.Insert(newIndex, group);
			QueryGroupEndModel end = new QueryGroupEndModel(group);
			int end_index = newIndex + 1;
			// For example, with rows [root, A, B, rootEnd] and A moved into a new group G at index
			// 1, the scan skips A and stops at B, giving [root, G, A, GEnd, B, rootEnd].
			for (; end_index < Controls.Count; end_index++) {
				if (Controls[end_index].GetParent() == group.GetParent()) break;
			}
			Controls.Insert(end_index, end);
		}

		private void AddGroup(QueryGroupModel group, QuerySon target) {
			int idx = target == null ? 0 : Controls.IndexOf(target);
			AddGroup(group, idx);
		}

		private void Add_Click(object sender, RoutedEventArgs e) {
			object item = (sender as Control)?.DataContext;

			QueryGroupModel parent = null;
			int index = 0;
			if (item is QueryStatementModel) {
				QueryStatementModel statement = item as QueryStatementModel;
				// With several statements, the clicked one and the new one are put together in a
				// fresh subgroup under its old parent; with only one statement, the new row simply
				// joins the same group.
				if (IsNotOnly) {
					parent = new QueryGroupModel(statement.Parent);
					statement.Parent = parent;
					AddGroup(parent, statement);
				}
				else {
					parent = statement.GetParent();
					statement.Parent = parent;
				}
				index = Controls.IndexOf(statement) + 1;
			}
			else if (item is QueryGroupEndModel) {
				// Clicking a group end adds the new statement as that group's last child.
				parent = (item as QueryGroupEndModel).Parent;
				index = Controls.IndexOf(item as QueryGroupEndModel);
			}
			else return;
			QueryStatementModel model = new QueryStatementModel(_version, parent, _fields[string.Empty], _inputControlFactory);
			TryAddStatement(model, index);
			listView_SizeChanged(null, null);
			OnPropertyChanged("IsNotOnly");
		}

		private void Remove_Click(object sender, RoutedEventArgs e) {
			object item = (sender as Control)?.DataContext;
			if (item is QueryStatementModel) {
				QueryStatementModel statement = item as QueryStatementModel;
				Controls.Remove(statement);
				TryRemoveEmptyGroup(statement.GetParent());
				listView_SizeChanged(null, null);
				// Dropping the statement's error entry lets HasNoErrors recover if that row was
				// the only invalid one.
				_error.Remove(statement.InputControl.Name);
			}
			OnPropertyChanged("IsNotOnly");
		}

		/// <summary>
		/// Removes every row whose parent is the group, which includes its end row, going down into
		/// subgroups, and then the start row.
		/// </summary>
		private void RemoveGroup(QueryGroupModel group) {
			foreach (QuerySon ctrl in Controls.Where(c => c.GetParent() == group).ToList()) {
				Controls.Remove(ctrl);
				if (ctrl is QueryGroupModel) {
					//remove all inner nodes
					RemoveGroup(ctrl as QueryGroupModel);
				}
			}
            //remove group node
			Controls.Remove(group);
		}

		/// <summary>
		/// Calls SetParent on every row under the group, walking down through nested groups.
		/// </summary>
		private void ReparentGroup(QueryGroupModel group) {
			foreach (QuerySon ctrl in Controls.Where(c => c.GetParent() == group)) {
				ctrl.SetParent(group);
				if (ctrl is QueryGroupModel) {
					//reparent all inner nodes
					ReparentGroup(ctrl as QueryGroupModel);
				}
			}
		}

		/// <summary>
		/// Counts only direct child statements and groups, not the end row, and then goes upward
		/// because changing a group changes its parent's count too.
		/// </summary>
		private void TryRemoveEmptyGroup(QueryGroupModel group) {
			if (group == null)
				return;
            int cntChildStatement = Controls.Count(d => d is QueryStatementModel && d.GetParent() == group);
            int cntChildGroup = Controls.Count(d => d is QueryGroupModel && d.GetParent() == group);
			int cntChild = cntChildStatement + cntChildGroup;
			if (cntChild == 0) {
				Controls.Remove(group);
				TryRemoveEmptyGroup(group.Parent);
			}
			else if (cntChild == 1) {
				// A single statement is moved up into the grandparent and the group is removed,
				// but a root group keeps its last statement. For example, removing C from root(A,
				// sub(B, C)) moves B into root.
				if (cntChildStatement == 1 && group.Parent != null) {
					(Controls.First(c => c.GetParent() == group) as QueryStatementModel).Parent = group.Parent;
					RemoveGroup(group);
				}
				else if (cntChildGroup == 1) {
					// A single subgroup takes the outer group's place, becoming the root if the
					// outer group was the root.
					QueryGroupModel inner_group = Controls.First(c => c.GetParent() == group) as QueryGroupModel;
					inner_group.Parent = group.Parent;
					ReparentGroup(inner_group);
					RemoveGroup(group);
				}
				TryRemoveEmptyGroup(group.Parent);
			}
		}

		#endregion Properties

		#region Event Handlers

		private void listView_SizeChanged(object sender, SizeChangedEventArgs e) {
			GridView layout = listView.View as GridView;
			int maxWidth = 0;
			foreach (QueryStatementModel model in Controls.Where(c => c is QueryStatementModel).Cast<QueryStatementModel>()) {
				if (model.Width > maxWidth) maxWidth = model.Width;
			}
			// The first column is at least 280 wide: a widest statement of 50 gives max(250, 280)
			// = 280, and one of 120 gives 320.
			layout.Columns[0].Width = Math.Max(maxWidth + statementFieldMinWidth + 20, statementFieldMaxWidth);
			layout.Columns[1].Width = helperField.ActualWidth + 13;
		}

		private void btnReset_Click(object sender, RoutedEventArgs e) {
            Controls.Clear();
			_error.Clear();
			// Rebuilds from the stored query, which is empty if it failed to parse at first.
			Init(_initialQuery, Parent());
			OnPropertyChanged("HasNoErrors");
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e) {
			this.DialogResult = false;
		}


		/// <summary>
		/// Setting DialogResult closes the dialog; on any error a message is shown and the dialog
		/// stays open.
		/// </summary>
		private void btnOk_Click(object sender, RoutedEventArgs e) {
			try {
				SearchExpression expression = GetExpression();
				Query = expression.ToString(true);
				this.DialogResult = true;
			}
			catch (SearchException ex) {
				Logging.WriteException(ex);
				Message.ErrorBox(Parent(), tr._("Fehlerhaftes Suchkriterium gefunden; Der Abfragegenerator wird den Ursprünglichen Abfragetext löschen (Korrigieren Sie die Abfrage mit dem Abfragegenerator).", QueryExceptionMessageHelper.GetMessage(ex.Code, ex.Message)));
			}
			catch (Exception ex) {
				if (ex is System.Reflection.TargetInvocationException) {
					ex = ex.InnerException;
				}
				Logging.WriteException(ex);
				Message.ErrorBox(Parent(), tr._("Fehlerhaftes Suchkriterium gefunden; Der Abfragegenerator wird den Ursprünglichen Abfragetext löschen (Korrigieren Sie die Abfrage mit dem Abfragegenerator).", ex.Unwrap().Message));
			}
		}

		public string Query {
			get { return _query; }
			private set { _query = value; }
		}
		private string _query;

		/// <summary>
		/// Builds the result in one pass by mapping each group row to a QueryGroup when it is
		/// reached, so a child met before its group raises an internal error. The last row without
		/// a parent becomes the root.
		/// </summary>
		private SearchExpression GetExpression() {
			Dictionary<QueryGroupModel, QueryGroup> _group_dict = new Dictionary<QueryGroupModel, QueryGroup>();
			QueryComponent rootComponent = null;
			foreach (QuerySon item in Controls) {
				if (item is QueryStatementModel) {
					QueryStatementModel model = item as QueryStatementModel;
					QueryStatement statement = new QueryStatement(model.Field, model.Value, model.Op, this._fieldNames);
					if (model.Parent == null) {
						rootComponent = statement;
						continue;
					}
					if (_group_dict.ContainsKey(model.Parent)) {
						_group_dict[model.Parent].AddComponent(statement);
					}
					else {
						throw new Exception("Internal Error.");
					}
				}
				else if (item is QueryGroupModel) {
					QueryGroupModel model = item as QueryGroupModel;
					QueryGroup queryGroup = new QueryGroup(model.Op);
					if (model.Parent == null) {
						rootComponent = queryGroup;
					}
					else {
						if (_group_dict.ContainsKey(model.Parent)) {
							_group_dict[model.Parent].AddComponent(queryGroup);
						}
						else {
							throw new Exception("Internal Error.");
						}
					}
					_group_dict.Add(model, queryGroup);
				}
			}
			if (rootComponent == null) {
				throw new Exception("Internal Error.");
			}
			return rootComponent.GetSearchExpression();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			// Runs on Loaded because the list view's template, and so its inner ScrollViewer,
			// exists only by then; the help grid then follows the ScrollViewer's width.
			ScrollViewer sv = ((System.Windows.Media.VisualTreeHelper.GetChild(listView, 0) as Decorator).Child as ScrollViewer);
            System.Windows.Data.Binding binding = new System.Windows.Data.Binding("ActualWidth");
			binding.Source = sv;
			helpGrid.SetBinding(Grid.WidthProperty, binding);
		}

		/// <summary>
		/// True when no flag is set, including when there are no entries at all.
		/// </summary>
		public bool HasNoErrors => !_error.Values.Any(i => i == true);
		#endregion Event Handlers
	}
}
