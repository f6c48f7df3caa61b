/*
 * Backs the editor for one DISCAVFEX item, whose Formula is a C# boolean expression that can name
 * evaluation factors written between <- and -> and call the predefined functions registered here.
 * The constructor snapshots the sorted factor list from the outer editor, builds the function
 * catalog and turns it into two regex alternations of names that the group and organization
 * formula scopes forbid. The Test command rewrites factor references into parameters of a
 * generated method, compiles it, runs the scope check and writes Model.Verified and
 * Model.FormulaErrors. Save, New and Cancel share the Closing flag and the model's dirty state to
 * decide whether to save, start a new item or close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using Csla;
using Csla.Wpf;
using BusinessPA.BusObjects;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Security.Authentication;
using MineRex;
using MineRex.Commands;
using System.Windows;
using System.Windows.Threading;
using MineRex.ViewModels;
using ClientPA.Behaviours;
using System.Text.RegularExpressions;
using System.Reflection;
using CLInterfaces;
using CLInterfaces.EvaluationObjectModel;
using System.CodeDom.Compiler;
using System.IO;

namespace ClientPA.ViewModels
{
    /// <summary>
    /// ViewModel de edição de um item DISCAVFEX e da sua fórmula
    /// </summary>
    public class DISCAVFEXVM : MyCSLAViewModel<DISCAVFEX>, IDragDropViewModel, IFocusedObject, IDropTarget
    {
        #region Construtor
        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="parent">Gerenciador dos objetos DISCAVFEXVM</param>
        /// <param name="model">Objeto DISCAVFEX em edição</param>
        public DISCAVFEXVM(DISCAVFEXEditorVM parent, DISCAVFEX model)
        {
            // Objeto pai
            Parent = parent;

            // Lista de AVF para exibição na tela           
            var query = from av in (Parent.Parent.GetAVFEditor().Model.SourceCollection as ObservableCollection<AVF>) 
                        orderby av.Description
                        select new AVFListVM(av,this);
           
            // Factors come from the AVF editor of the outer editor (Parent.Parent), whose
            // Model.SourceCollection is cast to ObservableCollection<AVF>, sorted by Description
            // and wrapped as one AVFListVM per factor with this view model as owner. ToList runs
            // the query once, so the ListCollectionView holds a snapshot: factors added to or
            // removed from the source later do not show here until a new DISCAVFEXVM is built.
            AVFList = new ListCollectionView(query.ToList());

            // Lista com as funções pré-definidas
            Functions = new List<Function>();
            // Every entry gets Parent = this, and entries whose argument is a factor name also get
            // ParameterType = typeof(AVFListVM). The last constructor argument is the scope the
            // function needs. Organization entries, Execute among them, are allowed in every
            // formula scope and never enter the deny patterns built below. The scope check scans
            // the whole formula text, so catalog names called inside an Execute delegate are still
            // checked against the formula's scope.
            Functions.Add(new Function("Execute",
                                       "Esta é uma função avançada que requer conhecimentos da linguagem de programação C# da " +
                                       "plataforma .NET 3.5 para usá-la." + Environment.NewLine + 
                                       "Ela recebe como argumento um delegate do tipo ExecuteDelegate definido inline e retorna o valor booleano retornado " +
                                       "pela chamada ao método \"Invoke()\" do delegate." +
                                       "Exemplo: Execute(new ExecuteDelegate(delegate { return true; }))" + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo desde que se observe a compatibilidade de outras funções " + 
                                       "chamadas do interior da sua definição com o escopo escolhido.", FeedbackScope.Organization) { Parent = this});
            // EvaluationGroup entries may appear in group and evaluated formulas; the loop after
            // the catalog adds their names only to the pattern that rejects them in
            // Organization-scoped formulas.
            Functions.Add(new Function("MinMediaDeAvaliadoresPrincNoGrupo",
                                       "Esta função retorna o valor numérico da menor das médias dos fatores de avaliação calculada com as " +
                                       "notas dadas pelos avaliadores principais aos avaliados do grupo. Caso nenhuma nota tenha sido dada, o " +
                                       "valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) {Parent = this});
            // Entries with ParameterType set take one factor name; in a formula that argument is
            // written as a <-name-> reference, which the Test command turns into a string
            // parameter of the generated method.
            Functions.Add(new Function("MinMediaDeAvaliadosEmFatorNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor numérico da menor média" +
                                       " de avaliado no fator dentro do grupo calculada com as notas dadas pelos avaliadores principais aos avaliados do grupo. Caso nenhuma " +
                                       "nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("EFatorDaMinMediaDeAvaliadoresPrincNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o " +
                                       "fator é um daqueles com a menor média no grupo. Se não for, retorna o valor booleano falso. Mais de um fator pode " +
                                       "estar associado à média mais baixa quando ela se iguala em vários fatores." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MaxMediaDeAvaliadoresPrincNoGrupo",
                                       "Esta função retorna o valor numérico da maior das médias dos fatores de avaliação calculada com as " +
                                       "notas dadas pelos avaliadores principais aos avaliados do grupo. Caso nenhuma nota tenha sido dada, o " +
                                       "valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) {Parent = this});
            Functions.Add(new Function("MaxMediaDeAvaliadosEmFatorNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor numérico da maior média" +
                                       " de avaliado no fator dentro do grupo calculada com as notas dadas pelos avaliadores principais aos avaliados do grupo. Caso nenhuma " +
                                       "nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });
            // Evaluated entries are the most restricted: their names go into both deny patterns,
            // so they pass the scope check only in formulas whose scope is Evaluated, the one
            // scope the switch in the Test command leaves unchecked.
            Functions.Add(new Function("AvaliadoEMaiorNoFatorNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro " +
                                       "se o avaliado tem a maior média de notas dadas pelos avaliadores principais no fator dentro do grupo, do " +
                                       "contrário, retorna falso. Mais de um avaliado pode ter esta média." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) {Parent = this, ParameterType = typeof(AVFListVM)});
            // Although its name ends in NaOrg, this entry is registered with Evaluated scope, and
            // the scope check follows the registered scope, not the name: it is allowed only in
            // evaluated formulas.
            Functions.Add(new Function("AvaliadoEMaiorNoFatorNaOrg",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro " +
                                       "se o avaliado tem a maior média de notas dadas pelos avaliadores principais no fator dentro da organização, do " +
                                       "contrário, retorna falso. Mais de um avaliado pode ter esta média e o avaliado pode estar em mais de um grupo de " + 
                                       "avaliação onde a média mais alta pode ter sido obtida em apenas um dos grupos." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MaxNotaEmAvaliadoNoGrupo",
                                       "Esta função retorna o valor numérico da maior nota dada ao avaliado por " +
                                       "avaliadores principais no grupo. Retorna nulo se não houver nenhuma." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });
            Functions.Add(new Function("MinNotaEmAvaliadoNoGrupo",
                                       "Esta função retorna o valor numérico da menor nota dada ao avaliado por " +
                                       "avaliadores principais no grupo. Retorna nulo se não houver nenhuma." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });
            Functions.Add(new Function("EFatorDaMaxMediaDeAvaliadoresPrincNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator é um daqueles " +
                                       "com a maior média no grupo. Se não for, retorna o valor booleano falso. Mais de um fator pode " +
                                       "estar associado à média mais alta quando ela se iguala em vários fatores." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MinMediaDeAvaliadoresPrincNaOrg",
                                       "Esta função retorna o valor numérico da menor das médias dos fatores de avaliação calculada com as " +
                                       "notas dadas pelos avaliadores principais aos avaliados em toda a organização. Caso nenhuma nota tenha sido dada, o " +
                                       "valor retornado será nulo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });            
            Functions.Add(new Function("MinMediaDeAvaliadosEmFatorNaOrg",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor numérico da menor média" +
                                       " de avaliado no fator dentro da organização calculada com as notas dadas pelos avaliadores principais aos avaliados na organização. Caso nenhuma " +
                                       "nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("AvaliadoEMenorNoFatorNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o avaliado tem a "+
                                       "menor média de notas dadas pelos avaliadores principais no fator dentro do grupo. Do contrário, retorna falso. " + 
                                       "Mais de um avaliado pode ter esta média." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });
            // Same case as AvaliadoEMaiorNoFatorNaOrg: the organization-wide comparison is
            // registered with Evaluated scope, so group and organization formulas that call it
            // fail the scope check.
            Functions.Add(new Function("AvaliadoEMenorNoFatorNaOrg",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o avaliado tem a "+
                                       "menor média de notas dadas pelos avaliadores principais no fator dentro da organização. Do contrário, retorna falso. " + 
                                       "Mais de um avaliado pode ter esta média e o avaliado pode estar em mais de um grupo de " +
                                       "avaliação onde a média mais baixa pode ter sido obtida em apenas um dos grupos." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("AvaliadoTemMenorPontuacaoNoGrupo",
                                       "Esta função retorna o valor booleano verdadeiro se o avaliado tiver a menor soma de notas dadas pelos " +
                                       "avaliadores principais a um avaliado no grupo. Do contrário, retorna falso. " +
                                       "Mais de um avaliado pode ter esta mesma soma." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this});
            Functions.Add(new Function("AvaliadoTemMaiorPontuacaoNoGrupo",
                                       "Esta função retorna o valor booleano verdadeiro se o avaliado tiver a maior soma de notas dadas pelos " +
                                       "avaliadores principais a um avaliado no grupo. Do contrário, retorna falso. " +
                                       "Mais de um avaliado pode ter esta mesma soma." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this});
            Functions.Add(new Function("PontuacaoDeAvaliadoNoGrupo",
                                       "Esta função retorna o valor numérico da soma de notas recebidas pelo avaliado dos avaliadores principais no grupo. Caso nenhuma nota tenha sido dada, o " +
                                       "valor retornado será zero" + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });
            // Registered with EvaluationGroup scope, so it lands only in the Organization deny
            // pattern; its NaOrg counterpart below carries Organization scope and is never denied.
            Functions.Add(new Function("MaiorPontuacaoDeAvaliadosNoGrupo",
                                       "Esta função retorna o valor numérico da maior soma de notas recebidas por um avaliado dos avaliadores principais no grupo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com escopo de avaliado e de grupo.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            // Organization scope: the name never enters either deny string, so any formula scope
            // accepts it.
            Functions.Add(new Function("MaiorPontuacaoDeAvaliadosNaOrg",
                                       "Esta função retorna o valor numérico da maior soma de notas recebidas por um avaliado dos avaliadores principais de um grupo considerando todos os grupos." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            Functions.Add(new Function("MenorPontuacaoDeAvaliadosNoGrupo",
                                       "Esta função retorna o valor numérico da menor soma de notas recebidas por um avaliado dos avaliadores principais no grupo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com escopo de avaliado e de grupo.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("MenorPontuacaoDeAvaliadosNaOrg",
                                       "Esta função retorna o valor numérico da menor soma de notas recebidas por um avaliado dos avaliadores principais de um grupo considerando todos os grupos. "+
                                        "Não havendo notas no avaliado, returna nulo."+Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            Functions.Add(new Function("EFatorDaMinMediaDeAvaliadoresPrincNaOrg",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator " +
                                       "é um daqueles com a menor média em toda a organização. Se não for, retorna o vallor booleano falso. Mais de um fator " +
                                       "pode estar associado à média mais baixa quando ela se iguala em vários fatores." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MaxMediaDeAvaliadoresPrincNaOrg",
                                       "Esta função retorna o valor numérico da maior das médias dos fatores de avaliação calculada com as " +
                                       "notas dadas pelos avaliadores principais aos avaliados em toda a organização. Caso nenhuma nota tenha sido dada, o " +
                                       "valor retornado será nulo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            Functions.Add(new Function("MaxMediaDeAvaliadosEmFatorNaOrg",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor numérico da maior média" +
                                       " de avaliado no fator dentro da organização calculada com as notas dadas pelos avaliadores principais aos avaliados na organização. Caso nenhuma " +
                                       "nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("EFatorDaMaxMediaDeAvaliadoresPrincNaOrg",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator " +
                                       "é um daqueles com a maior média em toda a organização. Se não for, retorna o valor booleano falso. Mais de um fator " +
                                       "pode estar associado à média mais alta quando ela se iguala em vários fatores." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("NotaDeAutoAvalEmFator",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a nota dada neste fator pelo avaliado na " +
                                       "sua auto-avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MinNotaDeAvaliadoresPrincEmFatorNoGrupo",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a menor das notas dadas neste fator pelos avaliadores principais " +
                                       "levando em conta todos os avaliados do grupo. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MaxNotaDeAvaliadoresPrincEmFatorNoGrupo",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a maior das notas dadas neste fator pelos avaliadores principais " +
                                       "levando em conta todos os avaliados do grupo. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MediaDeAvaliadoresPrincEmFatorNoAvaliado",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a média do avaliado calculada com as "+
                                       "notas no fator dadas pelos avaliadores principais ao avaliado dentro do grupo de avaliação. Caso nenhuma nota tenha sido dada, o "+
                                       "valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MediaDeAvaliadoresAuxEmFatorNoAvaliado",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a média do avaliado calculada com as " +
                                       "notas no fator dadas pelos avaliadores auxiliares ao avaliado dentro do grupo de avaliação. Caso nenhuma nota tenha sido dada, o " +
                                       "valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDoAvaliadoEmFatorNoGrupo",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a média do avaliado calculada com as " +
                                       "notas no fator dadas pelos avaliadores principais ao avaliado dentro do grupo de avaliação. Caso nenhuma nota tenha sido dada, o " +
                                       "valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });
            Functions.Add(new Function("MediaDeAvaliadoEmFator",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a média do avaliado calculada com as " +
                                       "notas no fator dadas pelos avaliadores principais e auxiliares ao avaliado dentro do grupo de avaliação. Caso nenhuma nota tenha sido dada, o " +
                                       "valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDeAutoavaliacoesDeAvaliado",
                                       "Esta função retorna a média do avaliado calculada com as suas notas de autoavaliação em todos os fatores. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });
            Functions.Add(new Function("MinMediaDoAvaliadoNoGrupo",
                                       "Esta função retorna a menor média de fator de avaliação das notas dadas pelos avaliadores principais ao avaliado dentro de um grupo de avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });
            Functions.Add(new Function("MediaDeAvaliadoresPrincNoAvaliado",
                                       "Esta função retorna a média das notas dadas pelos avaliadores principais ao avaliado dentro de um grupo de avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });
            Functions.Add(new Function("MediaDeAvaliadoresAuxNoAvaliado",
                                       "Esta função retorna a média das notas dadas pelos avaliadores auxiliares ao avaliado dentro de um grupo de avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });            
            Functions.Add(new Function("EFatorDaMinMediaDoAvaliadoNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator é um daqueles" +
                                       " com menor média das notas dadas pelos avaliadores principais ao avaliado dentro do grupo. Se não for, retorna o valor booleano falso. Mais de um fator pode " +
                                       "estar associado à média mais baixa quando ela se iguala para diferentes fatores." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MaxMediaDoAvaliadoNoGrupo",
                                       "Esta função retorna a maior média de fator de avaliação das notas dadas pelos avaliadores principais ao avaliado dentro de um grupo de avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });
            Functions.Add(new Function("EFatorDaMaxMediaDoAvaliadoNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator é um daqueles" +
                                       " com maior média de notas dadas pelos avaliadores principais ao avaliado dentro do grupo. Se não for, retorna o valor booleano falso. Mais de um fator pode " +
                                       "estar associado à média mais alta quando ela se iguala para diferentes fatores." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDeAvaliadoresPrincEmFatorNoGrupo",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a média das notas dadas neste fator pelos avaliadores principais " +
                                       "a todos os avaliados do grupo. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado ou de grupo.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDeAvaliadoresPrincEmFatorNaOrg",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna a média das notas dadas neste fator pelos avaliadores principais " +
                                       "a todos os avaliados da organização. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDeNotasDeAvaliadoresPrincNoGrupo",
                                       "Esta função retorna o valor numérico da média de todas as notas dadas em todos os fatores de avaliação pelos "+
                                       "avaliadores principais em um grupo. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("MediaDeNotasDeAvaliadoresPrincNaOrg",
                                       "Esta função retorna o valor numérico da média de todas as notas dadas em todos os fatores de avaliação pelos " +
                                       "avaliadores principais em todos os grupos da organização. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            Functions.Add(new Function("MinNotaDeAvaliadoresPrincNoGrupo",
                                       "Esta função retorna o valor numérico da menor nota dada no grupo pelos avaliadores principais. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("EFatorDaMinNotaDeAvaliadoresPrincNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator é um daqueles " +
                                       "em que foi dada a menor nota no grupo pelos avaliadores principais. Se não for, retorna o valor booleano falso. Mais de um fator pode " +
                                       "estar associado à nota mais baixa quando ela foi dada em vários fatores." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MaxNotaDeAvaliadoresPrincNoGrupo",
                                       "Esta função retorna o valor numérico da maior nota dada no grupo pelos avaliadores principais. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("EFatorDaMaxNotaDeAvaliadoresPrincNoGrupo",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator é um daqueles " +
                                       "em que foi dada a maior nota no grupo pelos avaliadores principais. Se não for, retorna o valor booleano falso. Mais de um fator pode " +
                                       "estar associado à nota mais alta quando ela foi dada em vários fatores." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MinNotaDeAutoAval",
                                       "Esta função retorna o valor numérico da menor nota de auto-avaliação do avaliado no grupo. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this});
            Functions.Add(new Function("EFatorDaMinNotaDeAutoAval",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator é um daqueles " +
                                       "em que foi dada a menor nota de auto-avaliação do avaliado no grupo. Se não for, retorna o valor booleano falso. Mais de um fator pode " +
                                       "estar associado à nota mais baixa quando ela foi dada em vários fatores." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MaxNotaDeAutoAval",
                                       "Esta função retorna o valor numérico da maior nota de auto-avaliação do avaliado no grupo. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this });
            Functions.Add(new Function("EFatorDaMaxNotaDeAutoAval",
                                       "Esta função recebe como argumento um nome de fator de avaliação e retorna o valor booleano verdadeiro se o fator é um daqueles " +
                                       "em que foi dada a maior nota de auto-avaliação do avaliado no grupo. Se não for, retorna o valor booleano falso. Mais de um fator pode " +
                                       "estar associado à nota mais alta quando ela foi dada em vários fatores." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de avaliado.",
                                       FeedbackScope.Evaluated) { Parent = this, ParameterType = typeof(AVFListVM) });            
            // The counting functions take no factor argument, so they have no ParameterType; their
            // scope alone decides which deny pattern they join.
            Functions.Add(new Function("NumeroDeAvaliadosNoGrupo",
                                       "Esta função retorna o número de avaliados no grupo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("NumeroDeAvaliadoresAuxNoGrupo",
                                       "Esta função retorna o número de avaliadores auxiliares no grupo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("NumeroDeAvaliadoresPrincNoGrupo",
                                       "Esta função retorna o número de avaliadores principais no grupo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("NumeroDeAvaliadosNaOrg",
                                       "Esta função retorna o número total de avaliados na organização." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            Functions.Add(new Function("MediaDeAvaliadoresAuxEmFatorNoGrupo",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna o valor numérico da média das notas dadas no fator " +
                                       "pelos avaliadores auxiliares no grupo. Não havendo avaliadores auxiliares ou notas dadas por algum deles, o valor retornado é null." + 
                                       Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDeAvaliadoresAuxEmFatorNaOrg",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna o valor numérico da média das notas dadas no fator " +
                                       "pelos avaliadores auxiliares em toda a organização. Não havendo avaliadores auxiliares ou notas dadas por algum deles, o valor retornado é null." +
                                       Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDeAvaliadoresEmFatorNoGrupo",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna o valor numérico da média das notas dadas no fator " +
                                       "pelos avaliadores principais e avaliadores auxiliares no grupo. Caso nenhuma nota tenha sido dada, o valor retornado será nulo."+
                                       Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDeAvaliadoresEmFatorNaOrg",
                                       "Esta função recebe como argumento o nome de um fator de avaliação e retorna o valor numérico da média das notas dadas no fator " +
                                       "por todos os avaliadores principais e auxiliares dentro da organização. Caso nenhuma nota tenha sido dada, o valor retornado será nulo."+
                                       Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this, ParameterType = typeof(AVFListVM) });            
            Functions.Add(new Function("MediaDeNotasDeAvaliadoresNoGrupo",
                                       "Esta função retorna o valor numérico da média das notas dadas por todos os avaliadores principais e auxiliares " +
                                       "dentro do grupo sem distinção de fator de avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo."+
                                       Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });            
            Functions.Add(new Function("MediaDeNotasDeAvaliadoresAuxNoGrupo",
                                       "Esta função retorna o valor numérico da média das notas dadas por todos os avaliadores auxiliares " +
                                       "dentro do grupo sem distinção de fator de avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo."+
                                       Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("MediaDeNotasDeAvaliadoresNaOrg",
                                       "Esta função retorna o valor numérico da média das notas dadas por todos os avaliadores principais e auxiliares " +
                                       "dentro da organização sem distinção de fator de avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo."+
                                       Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });            
            Functions.Add(new Function("MediaDeNotasDeAvaliadoresAuxNaOrg",
                                       "Esta função retorna o valor numérico da média das notas dadas por todos os avaliadores auxiliares " +
                                       "dentro do grupo sem distinção de fator de avaliação. Caso nenhuma nota tenha sido dada, o valor retornado será nulo." +
                                       Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });            
            Functions.Add(new Function("MaxMediaDeAvaliadoresAuxNoGrupo",
                                       "Esta função retorna o valor numérico da média mais alta entre as médias dos fatores de avaliação calculadas com as "+
                                       "notas dadas por todos os avaliadores auxiliares dentro do grupo. Não havendo avaliadores auxiliares ou nota dada "+
                                       "por algum deles, o valor retornado é null." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("MinMediaDeAvaliadoresAuxNoGrupo",
                                       "Esta função retorna o valor numérico da média mais baixa entre as médias dos fatores de avaliação calculadas com as " +
                                       "notas dadas por todos os avaliadores auxiliares dentro do grupo. Não havendo avaliadores auxiliares ou nota dada " +
                                       "por algum deles, o valor retornado é null." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("MinMediaDeAvaliadoresAuxNaOrg",
                                       "Esta função retorna o valor numérico da média mais baixa entre as médias dos fatores de avaliação calculadas com as " +
                                       "notas dadas por todos os avaliadores auxiliares dentro da organização. Não havendo avaliadores auxiliares ou nota dada " +
                                       "por algum deles, o valor retornado é null." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            Functions.Add(new Function("MaxMediaDeAvaliadoresAuxNaOrg",
                                       "Esta função retorna o valor numérico da média mais alta entre as médias dos fatores de avaliação calculadas com as " +
                                       "notas dadas por todos os avaliadores auxiliares dentro da organização. Não havendo avaliadores auxiliares ou nota dada " +
                                       "por algum deles, o valor retornado é null." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            Functions.Add(new Function("MaxMediaDeAvaliadoresNoGrupo",
                                       "Esta função retorna o valor numérico da média mais alta entre as médias dos fatores de avaliação calculadas com as "+
                                       "notas dadas por todos os avaliadores principais e auxiliares dentro do grupo. Caso nenhuma nota tenha sido dada, o valor retornado "+
                                       "será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });
            Functions.Add(new Function("MinMediaDeAvaliadoresNoGrupo",
                                       "Esta função retorna o valor numérico da média mais baixa entre as médias dos fatores de avaliação calculadas com as " +
                                       "notas dadas por todos os avaliadores principais e auxiliares dentro do grupo. Caso nenhuma nota tenha sido dada, o valor retornado " +
                                       "será nulo." + Environment.NewLine +
                                       "Só pode ser usada em fórmulas com escopo de grupo ou de avaliado.",
                                       FeedbackScope.EvaluationGroup) { Parent = this });            
            Functions.Add(new Function("MinMediaDeAvaliadoresNaOrg",
                                       "Esta função retorna o valor numérico da média mais baixa entre as médias dos fatores de avaliação calculadas com as " +
                                       "notas dadas por todos os avaliadores principais e auxiliares dentro da organização. Caso nenhuma nota tenha sido dada, o valor retornado " +
                                       "será nulo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            Functions.Add(new Function("MaxMediaDeAvaliadoresNaOrg",
                                       "Esta função retorna o valor numérico da média mais alta entre as médias dos fatores de avaliação calculadas com as " +
                                       "notas dadas por todos os avaliadores principais e auxiliares dentro da organização. Caso nenhuma nota tenha sido dada, o valor retornado " +
                                       "será nulo." + Environment.NewLine +
                                       "Pode ser usada em fórmulas com qualquer escopo.",
                                       FeedbackScope.Organization) { Parent = this });
            // Sorting by Name orders the list the view receives and also fixes the order of the
            // alternatives in the deny patterns built next. OrderBy with ToList assigns a new
            // List<Function> through the setter, so the unsorted list built above is dropped.
            Functions = Functions.OrderBy(f=>f.Name).ToList();

            // Parse de todos os nomes de função para criar uma regex para evitar nomes de funções
            // que estão fora do escopo
            StringBuilder b1 = new StringBuilder();
            // b1 collects the names forbidden in Organization scope (Evaluated and EvaluationGroup
            // entries) and b2 the names forbidden in EvaluationGroup scope (Evaluated entries
            // only). Each name is followed by the lookahead (?=[\s*\(]), which requires the next
            // character to be whitespace, an asterisk or an opening parenthesis without consuming
            // it, plus a '|' that joins the alternatives.
            StringBuilder b2 = new StringBuilder();
            foreach (Function f in Functions)
            {
                // Organization entries match neither branch and are skipped, which is what lets
                // them appear in formulas of any scope.
                if (f.Scope == FeedbackScope.Evaluated)
                {
                    // For MaxNotaDeAutoAval this appends MaxNotaDeAutoAval(?=[\s*\(])| to both
                    // builders, so the text MaxNotaDeAutoAval( or MaxNotaDeAutoAval followed by a
                    // space matches, while the name followed directly by a letter or digit does
                    // not match at that position.
                    b1.Append(f.Name + @"(?=[\s*\(])|");
                    b2.Append(f.Name + @"(?=[\s*\(])|");
                }
                else if (f.Scope == FeedbackScope.EvaluationGroup)
                {
                    b1.Append(f.Name + @"(?=[\s*\(])|");
                }
            }
            FuncionsDeniedInOrganizationScope = b1.ToString();
            FunctionsDeniedInEvaluationGroupScope = b2.ToString();
            // Each builder ends with a trailing '|', which would leave an empty alternative that
            // matches at every position of the formula; dropping the last character removes it.
            // The catalog holds both Evaluated and EvaluationGroup entries, so neither string is
            // empty here and Length - 1 never goes below zero.
            FuncionsDeniedInOrganizationScope = FuncionsDeniedInOrganizationScope.Substring(0,FuncionsDeniedInOrganizationScope.Length-1);
            FunctionsDeniedInEvaluationGroupScope = FunctionsDeniedInEvaluationGroupScope.Substring(0, FunctionsDeniedInEvaluationGroupScope.Length - 1);

            // Definição dos comandos para a Toolbar e edição dos itens do tipo DISCAVFEX

            commandSave = new RelayCommand(
                  new Action<object>(CommandSave_Executed),
                  new Predicate<object>(CanExecute_CommandSave));

            // Each RelayCommand pairs an Executed handler with a CanExecute predicate. Only the
            // Save predicate can return false, following Model.IsValid; the New, Cancel and Test
            // predicates always return true.
            commandCancel = new RelayCommand(
                new Action<object>(CommandCancel_Executed),
                new Predicate<object>(CanExecute_CommandCancel));

            commandTest = new RelayCommand(
                new Action<object>(CommandTest_Executed),
                new Predicate<object>(CanExecute_CommandTest));

            commandNew = new RelayCommand(
                new Action<object>(CommandNew_Executed),
                new Predicate<object>(CanExecute_CommandNew));

            // Erros que ocorrerem serão capturados aqui
            ErrorOccurred += new EventHandler<Csla.Wpf.ErrorEventArgs>(ErrorOcurredHandler);

            // Modelo
            Model = model;
            // Assigning Model runs OnModelChanged, which hooks ModelPropertyChanged on the item.
            // MarkMeClean is called after the assignment and before the view can edit anything, so
            // the IsDirty checks in the New and Cancel commands only react to changes made from
            // here on.
            Model.MarkMeClean();
        }
        #endregion

        #region Propriedades
        private RelayCommand commandNew;
        public RelayCommand CommandNew
        {
            get { return commandNew; }
        }

        /// <summary>
        /// Plain storage for the caret position of the formula box; nothing else in this class
        /// reads or writes it.
        /// </summary>
        private int m_CaretIndex;
        public int CaretIndex
        {
            get { return m_CaretIndex; }
            set
            {
                // Comparing before assigning means PropertyChanged is raised only on a real
                // change, so a binding that writes the same value back does not set off another
                // notification. The other notifying properties here follow the same rule.
                if (m_CaretIndex != value)
                {
                    m_CaretIndex = value;
                    OnPropertyChanged("CaretIndex");
                }
            }
        }        

        /// <summary>
        /// Assigned once in the constructor with the factor snapshot; the view lists its AVFListVM
        /// items and HandleMouseMove drags the one held in SelectedAVF.
        /// </summary>
        private ListCollectionView m_AVFList;
        public ListCollectionView AVFList
        {
            get { return m_AVFList; }
            set
            {
                if (m_AVFList != value)
                {
                    m_AVFList = value;
                    OnPropertyChanged("AVFList");
                }
            }
        }

        /// <summary>
        /// HandleMouseMove packages this Function as drag data when the function list is the
        /// focused object; while it is null nothing is dragged from that list.
        /// </summary>
        private Function m_SelectedFunction;
        public Function SelectedFunction
        {
            get { return m_SelectedFunction; }
            set
            {
                if (m_SelectedFunction != value)
                {
                    m_SelectedFunction = value;
                    OnPropertyChanged("SelectedFunction");
                }
            }
        }

        /// <summary>
        /// HandleMouseMove packages this AVFListVM as drag data when the factor list is the focused
        /// object; while it is null nothing is dragged from that list.
        /// </summary>
        private AVFListVM m_SelectedAVF;
        public AVFListVM SelectedAVF
        {
            get { return m_SelectedAVF; }
            set
            {
                if (m_SelectedAVF != value)
                {
                    m_SelectedAVF = value;
                    OnPropertyChanged("SelectedAVF");
                }
            }
        }
 
        /// <summary>
        /// Regex alternations built once in the constructor from the catalog; the Test command
        /// matches the first against Organization-scoped formulas and the second against
        /// EvaluationGroup-scoped ones.
        /// </summary>
        private string FuncionsDeniedInOrganizationScope;
        private string FunctionsDeniedInEvaluationGroupScope;

        private List<Function> m_Functions;
        /// <summary>
        /// Filled and sorted in the constructor; the setter raises no PropertyChanged, so a list
        /// assigned after the view has bound to this property would not reach the view.
        /// </summary>
        public List<Function> Functions
        {
            get { return m_Functions; }
            set { m_Functions = value; }
        }

        private RelayCommand commandTest;
        public RelayCommand CommandTest
        {
            get { return commandTest; }
        }

        /// <summary>
        /// Set by Save when the user declines to create a new item and by the Cancel command while
        /// it closes. CommandSave_Executed reads it to choose between closing and starting a new
        /// item, and the Cancel command's finally block resets it to false.
        /// </summary>
        private bool m_Closing;
        public bool Closing
        {
            get { return m_Closing; }
            set
            {
                if (m_Closing != value)
                {
                    m_Closing = value;
                    OnPropertyChanged("Closing");
                }
            }
        }

        /// <summary>
        /// Comando para cancelar e fechar o objeto de avaliação
        /// </summary>
        private RelayCommand commandCancel;
        public RelayCommand CommandCancel
        {
            get { return commandCancel; }
        }

        private RelayCommand commandSave;
        public RelayCommand CommandSave
        {
            get { return commandSave; }
        }

        /// <summary>
        /// The editor that owns this item. Parent.Parent reaches the outer editor that supplies the
        /// AVF editor, the owner model for new items, the SCHAUpdateNeeded flag and
        /// RaiseUnlockWindowUpdate.
        /// </summary>
        private DISCAVFEXEditorVM m_Parent;
        public DISCAVFEXEditorVM Parent
        {
            get { return m_Parent; }
            set
            {
                if (m_Parent != value)
                {
                    m_Parent = value;
                    this.OnPropertyChanged("Parent");
                }
            }
        }
        #endregion Propriedades

        #region Comandos

        /// <summary>
        /// Replaces the current item with a fresh one. With unsaved changes the user chooses: Yes
        /// saves first and aborts if the save left Error set, No drops the edits by simply
        /// replacing the model, Cancel leaves everything as it is.
        /// </summary>
        private void CommandNew_Executed(object args)
        {
            try
            {
                if (Model.IsDirty)
                {
                    MessageBoxResult mbr = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                                                  "Deseja salvar estas alterações?", Util.App.Title, MessageBoxButton.YesNoCancel,
                                                  MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None);

                    if (mbr == MessageBoxResult.Yes)
                    {
                        // Save shows its own prompt about creating another item. If Error is set
                        // afterwards the save failed, and returning keeps the unsaved item in the
                        // editor instead of replacing it.
                        Save();
                        if (Error != null)
                            return;
                        // Only a successful save on this path sets SCHAUpdateNeeded on the outer
                        // editor; answering No sets nothing there.
                        Parent.Parent.SCHAUpdateNeeded = true;
                    }
                    else if (mbr == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }
                // The new item is created against the outer editor's Model and marked clean right
                // away, so pressing New or Cancel again without editing raises no save prompt.
                DISCAVFEX newModel = DISCAVFEX.NewDISCAVFEX(Parent.Parent.Model);
                Model = newModel;
                Model.MarkMeClean();
            }
            catch (Exception e)
            {
                // Exceptions are shown through Util.ShowEventHandlerError and not rethrown, so the
                // command returns normally with whatever model was in place when the failure
                // happened.
                Util.ShowEventHandlerError(e);
            }
        }

        private bool CanExecute_CommandNew(object args)
        {
            return true;
        }

        /// <summary>
        /// Moves the Formula listener from the old item to the new one, so only the item being
        /// edited can reset Verified.
        /// </summary>
        protected override void OnModelChanged(DISCAVFEX oldValue, DISCAVFEX newValue)
        {
            base.OnModelChanged(oldValue, newValue);
            // Removing the handler from the old item sits inside a catch that swallows any
            // exception, so a failure there cannot stop the new item from being hooked below.
            if (oldValue != null)
            {
                try
                {
                    oldValue.PropertyChanged -= new PropertyChangedEventHandler(ModelPropertyChanged);
                }
                catch { }
            }
            if (newValue != null)
            {
                newValue.PropertyChanged += new PropertyChangedEventHandler(ModelPropertyChanged);
            }
        }

        /// <summary>
        /// Any change to Formula clears Verified, so a formula counts as verified only until its
        /// next edit and must pass the Test command again; every other property leaves Verified as
        /// it is.
        /// </summary>
        private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Formula")
            {
                this.Model.Verified = false;
            }
        }

        /// <summary>
        /// Verifies a formula by compiling it: factor references become parameters of a generated
        /// method, the formula text becomes that method's return expression inside a generated
        /// FeedbacksGlobais class, and the compile result plus the scope check set Model.Verified
        /// and Model.FormulaErrors.
        /// </summary>
        private void CommandTest_Executed(object args)
        {
            try
            {
                // A null, empty or blank formula only shows a prompt; Verified and FormulaErrors
                // are left untouched.
                if (Model.Formula == null || Model.Formula.Trim().Length == 0)
                {
                    Util.MessageBox("Digite a fórmula que deve ser verificada para a validade da orientação.", Util.App.Title, MessageBoxButton.OK,
                        MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);
                    return;
                }

                // As referências são incluídas no método Compilar das fórmulas
                StringBuilder sb = new StringBuilder();
                // These using directives open the generated source, so a formula can call LINQ,
                // Regex and the CLInterfaces and ClientPA.ViewModels types without qualifying
                // them; the assemblies behind them are passed separately in refAsm.
                sb.AppendLine("using System;");
                sb.AppendLine("using System.Text;");
                sb.AppendLine("using System.Linq;");
                sb.AppendLine("using System.Text.RegularExpressions;");
                sb.AppendLine("using System.Collections.Generic;");
                sb.AppendLine("using ClientPA.ViewModels;");
                sb.AppendLine("using CLInterfaces;");
                sb.AppendLine("using CLInterfaces.EvaluationObjectModel;");
                // The generated class derives from FEvaluator, and the method body written below
                // calls MyPermissionSet without qualification, so that member has to be reachable
                // from the class for the source to compile.
                sb.AppendLine("public class FeedbacksGlobais:FEvaluator{");
                // The trimmed formula is kept in sc; it is rewritten further down, and the
                // rewritten text is both compiled and scanned for denied functions.
                string sc = Model.Formula.Trim();

                // Finds every factor reference written as <-name->. The lazy quantifiers end each
                // match at the first -> after its <-, so <-A-> + <-B-> yields two matches, not one
                // spanning both. Normalize puts the text in Unicode form C first, so an accented
                // name typed in composed or decomposed form gives the same string.
                MatchCollection colMatches = Regex.Matches(sc.Normalize(), @"<\-.*?(.*?)\->");

                string parStr = "";

                // Busca restrições de nomes e loca na lista de verificação
                List<string> fatores = new List<string>();
                List<string> argNames = new List<string>();
                // Loops over every match but keeps each factor name once. The pars index is the
                // match index i, not the position in fatores: for <-A-> or <-A-> and <-B->, A is
                // read from pars[0] and B from pars[2], and the repeated A reuses the first
                // declaration.
                for (int i = 0; i < colMatches.Count; i++)
                {
                    // Stripping the markers and trimming gives the name as typed, so <- Vendas ->
                    // becomes Vendas; the same trimmed form is compared with trimmed AVF
                    // descriptions below.
                    string s1 = colMatches[i].Value.Replace("<-", "");
                    s1 = s1.Replace("->", "").Trim();

                    if (!(fatores.Contains(s1)))
                    {
                        fatores.Add(s1);
                        // Characters matched by AVF.DescriptionAntiPattern become underscores, and
                        // the declaration adds a leading underscore. The rewrite of sc below
                        // applies the same two steps to each reference, so the formula ends up
                        // naming the variable declared here.
                        string s2 = Regex.Replace(s1.Normalize(), AVF.DescriptionAntiPattern, "_");

                        // Para cada fator há um argumento na função de avaliação com valor set em parStr
                        argNames.Add(s2);
                        // Emits one declaration per distinct factor, for example string _Vendas =
                        // (string) pars[0]; when Vendas is the first reference in the formula.
                        parStr += "string _" + s2 + " = (string) pars[" + i.ToString() + "];" + Environment.NewLine;
                    }
                }
                // Usa LINQ para filtrar os fatores de avaliação da lista no escopo de Escritório de Avaliação
                var restr = from f in Parent.Parent.GetAVFEditor().Model.SourceCollection as ObservableCollection<AVF>
                            where fatores.Contains(f.Description.Trim())
                            select f;

                // Fatores encontrados no arquivo de origem
                var foundAV = from x in restr
                              select x.Description.Trim();

                // e implementa no assembly a função de avaliação para a orientação
                Model.FormulaErrors = string.Empty;

                // Verifica se há fatores não encontrados na coleção, caso sim, registra o erro em FormulaErrors
                foreach (string str in fatores)
                {
                    // foundAV and restr are deferred LINQ queries, so each Contains call here, and
                    // each later pass over restr, reads the AVF source collection again. Every
                    // referenced name with no AVF of that trimmed Description adds its own line to
                    // FormulaErrors.
                    if (!foundAV.Contains(str))
                    {
                        Model.FormulaErrors += "Fator de avaliação não encontrado: '" + str + "'." + Environment.NewLine;
                    }
                }
                // Any unknown factor ends the test before RefAVFs is touched or anything is
                // compiled. Verified keeps its current value, which an edit of Formula has already
                // set to false through ModelPropertyChanged.
                if (Model.FormulaErrors.Length > 0)
                    return;

                // Remove todas as restrições 
                while (Model.RefAVFs.Count > 0)
                    Model.RefAVFs.RemoveAt(0);

                // e inclui em Restrições as restrições encontradas e localizadas
                foreach (AVF a in restr)
                {
                    // RefAVFs was emptied one item at a time from the front and is refilled here
                    // with one RefAVF per AVF whose trimmed Description the formula names, so it
                    // reflects the references of this formula even if compilation fails
                    // afterwards.
                    RefAVF refAVF = RefAVF.NewRefAVF(a.Id);
                    Model.RefAVFs.AddItem(refAVF);
                }

                // O nome do item deve ser iniciado com letra minúscula
                string met_name = "a" + Model.Id;
                // The 'a' prefix makes the method name start with a letter whatever Model.Id
                // begins with. The method takes params object[] pars, and the declarations in
                // parStr read the factor arguments from it by position.
                sb.AppendLine("public bool " + met_name + "(params object[] pars){");
                sb.AppendLine(parStr);

                // The formula runs between MyPermissionSet.PermitOnly() and a finally that calls
                // CodeAccessPermission.RevertPermitOnly, so the PermitOnly restriction is in force
                // while the expression is evaluated and is lifted when the method returns or
                // throws.
                sb.AppendLine("try { MyPermissionSet.PermitOnly();");
                // Rewrites each <-name-> into the identifier parStr declared: strip the markers,
                // trim, normalize, turn DescriptionAntiPattern matches into '_' and prefix '_'.
                // For example MediaDeAvaliadoEmFator(<-Vendas->) > 7 becomes
                // MediaDeAvaliadoEmFator(_Vendas) > 7.
                sc = Regex.Replace(sc.Normalize(), @"<\-.*?(.*?)\->", o => "_" + Regex.Replace(o.Value.Replace("<-", "").
                                                    Replace("->", "").Trim().Normalize(), AVF.DescriptionAntiPattern, "_"));
                
                // The rewritten formula is put in parentheses and cast to bool, so it must be one
                // expression that converts to bool; anything else fails to compile and is reported
                // like any other compile error.
                sb.AppendLine("return (bool)( " + sc + ");");
                sb.AppendLine("} finally {System.Security.CodeAccessPermission.RevertPermitOnly();}");
                sb.AppendLine("}");
                sb.AppendLine("}");

                //Adicionada a referência ao assembly do CLInterfaces para poder incluir o tipo IEvaluationContext e Enumerable para LINQ
                string[] refAsm = { Assembly.GetExecutingAssembly().Location, typeof(IEvaluationContext).Assembly.Location,
                                  typeof(Enumerable).Assembly.Location};
                // Compiles with references to this assembly, the CLInterfaces assembly that
                // defines IEvaluationContext, and the assembly of Enumerable for LINQ. Verified
                // becomes true only when the compiler reports no errors, and the scope check below
                // can still set it back to false.
                CompilerResults r = Scripting.CompileScript(sb.ToString(), refAsm, Scripting.Languages.CSharp);
                Model.Verified = (r.Errors.Count == 0);
                Model.FormulaErrors = string.Empty;
                sb = new StringBuilder();
                for (int i = 0; i < r.Errors.Count; i++)
                {
                    // Compiler line numbers refer to the generated source, where the formula
                    // follows the using lines, the class and method headers and the parameter
                    // declarations, so they do not match lines of the formula as typed.
                    sb.AppendLine(r.Errors[i].ErrorText + " linha: " + r.Errors[i].Line.ToString());
                }

                MatchCollection mcDeniedFunctions = null;

                // Only EvaluationGroup and Organization formulas are scanned; an Evaluated formula
                // may call every catalog function, so mcDeniedFunctions stays null for it.
                switch (Model.Scope)
                {
                    case FeedbackScope.EvaluationGroup:
                        // The scan runs whether or not compilation succeeded, so one test can
                        // report compile errors and scope violations together.
                        mcDeniedFunctions = Regex.Matches(sc, FunctionsDeniedInEvaluationGroupScope);
                        break;
                    case FeedbackScope.Organization:
                        mcDeniedFunctions = Regex.Matches(sc, FuncionsDeniedInOrganizationScope);
                        break;
                }

                // Each regex match is listed on its own line, so a denied function called twice
                // appears twice; any match forces Verified to false even after a clean compile.
                if (mcDeniedFunctions != null && mcDeniedFunctions.Count > 0)
                {
                    Model.Verified = false;
                    sb.AppendLine("As seguintes funções são incompatíveis com o escopo da fórmula:");
                    foreach (Match m in mcDeniedFunctions)
                    {
                        sb.AppendLine("- " + m.Value);
                    }
                }

                // FormulaErrors now holds the compile messages followed by the scope messages, and
                // is empty only when the formula compiled and passed the scope check.
                Model.FormulaErrors = sb.ToString();
            }
            catch (Exception e)
            {
                // Exceptions raised while building or compiling are shown to the user; Verified
                // and FormulaErrors keep whatever this run had already assigned.
                Util.ShowEventHandlerError(e);
            }
        }
        private bool CanExecute_CommandTest(object args)
        {
            return true;
        }

        /// <summary>
        /// Acha o nome absoluto do nome do aplicativo em relação ao local onde ele foi executado.
        /// </summary>
        /// <param name="relativePath">Local relativo do arquivo</param>
        /// <returns>Caminho absoluto para o arquivo</returns>
        internal static string AbsolutePathRelativeToEntryPointLocation(string relativePath)
        {
            // Combines the entry assembly's folder with relativePath and lets GetFullPath resolve
            // . and .. segments: with the entry assembly in a folder named bin and relativePath
            // ..\cfg\x.xml, the result is the full path of cfg\x.xml beside bin. A rooted
            // relativePath replaces the folder, since Path.Combine returns the second path when it
            // is rooted.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), relativePath));
        }

        /// <summary>
        /// Manipulador de eventos de erros da ViewModel
        /// </summary>
        /// <param name="sender">Origem da exceção</param>
        /// <param name="e">Objeto contendo a informação do erro</param>
        private void ErrorOcurredHandler(object sender, Csla.Wpf.ErrorEventArgs e)
        {
            
            // Mostra erro através de interação
            Util.ShowEventHandlerError(e.Error);
        }

        /// <summary>
        /// Closes the editor after settling unsaved changes. args is read as a CancelEventArgs;
        /// when one is passed, setting its Cancel stops the close, and when none is passed the
        /// handler raises CloseNotification itself. A dirty item prompts Yes (save if valid), No
        /// (discard through DoCancel) or Cancel (stay open).
        /// </summary>
        private void CommandCancel_Executed(object args)
        {
            CancelEventArgs e = args as CancelEventArgs;
            try
            {
                if (Model.IsDirty)
                {
                    MessageBoxResult mbr = Util.MessageBox("Algumas informações foram alteradas neste formulário." + Environment.NewLine +
                                                  "Deseja salvar estas alterações antes de fechar?", Util.App.Title, MessageBoxButton.YesNoCancel,
                                                  MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None);

                    if (mbr == MessageBoxResult.Yes)
                    {
                        // Only a valid item is saved here; an invalid one gets an error message
                        // and the close is called off, so neither saving nor discarding happens on
                        // that answer.
                        if (Model.IsValid)
                        {
                            Save();
                            // An Error set after Save means the save failed, so the close is
                            // cancelled and the unsaved item stays open.
                            if (Error != null)
                            {
                                if (e != null)
                                {
                                    e.Cancel = true;
                                }
                                return;
                            }
                        }
                        else
                        {
                            Util.MessageBox("Há erros neste formulário. Corrija-os antes de salvá-lo.", Util.App.Title, MessageBoxButton.OK,
                                            MessageBoxImage.Asterisk, MessageBoxResult.Cancel, MessageBoxOptions.None);

                            if (e != null)
                            {
                                e.Cancel = true;
                            }
                            return;
                        }
                    }
                    else if (mbr == MessageBoxResult.Cancel)
                    {
                        // Answering Cancel to the prompt keeps the editor open with its edits
                        // intact.
                        if (e != null)
                        {
                            e.Cancel = true;
                        }
                        return;
                    }
                    else
                    {
                        // DoCancel, from the CSLA view model base, cancels the pending edits
                        // before the close goes on.
                        DoCancel();
                    }
                }
                else
                {
                    DoCancel();
                }

                // Closing is true while the close notifications run and is reset to false in the
                // finally, whatever the outcome.
                Closing = true;

                if (e == null)
                {
                    // Only when no CancelEventArgs came in does the handler request the close
                    // itself; with one, the caller goes on with its own close as long as Cancel
                    // stays false.
                    CloseNotification.Raise(null);
                }
                // After a completed close the outer editor is told to unlock window updates; the
                // catch path skips this call.
                Parent.Parent.RaiseUnlockWindowUpdate();
            }
            catch (Exception ex)
            {
                // Any exception cancels the close, so the item stays on screen while the error is
                // shown.
                if (e != null)
                {
                    e.Cancel = true;
                }

                Util.ShowEventHandlerError(ex);
            }
            finally
            {
                Closing = false;
            }
        }

        private bool CanExecute_CommandCancel(object args)
        {
            return true;
        }

        /// <summary>
        /// Saves a valid item and then either closes or starts a new item, depending on the Closing
        /// flag that Save sets when the user declines to create another item.
        /// </summary>
        private void CommandSave_Executed(object args)
        {
            try
            {
                // An invalid model throws an InfoException that the catch below turns into a
                // message, even though CanExecute_CommandSave normally keeps the command disabled
                // in that state.
                if (!Model.IsValid)
                {
                    throw new InfoException("O objeto está inválido e não pode ser salvo.");
                }
                Save();
                if (Closing)
                {
                    // Executing CommandCancel with null makes the cancel handler raise
                    // CloseNotification itself rather than setting a Cancel flag.
                    CommandCancel.Execute(null);
                }
                else
                {
                    // Otherwise CommandNew replaces the saved item with a new one, prompting first
                    // only if the model is still dirty.
                    CommandNew.Execute(null);
                }
            }
            catch (Exception e)
            {
                Util.ShowEventHandlerError(e);
            }
        }

        private bool CanExecute_CommandSave(object args)
        {
            // Save is enabled only while Model.IsValid is true.
            return Model.IsValid;
        }

        /// <summary>
        /// Saves through DoSave and, on success, puts the saved item back into the parent's
        /// collection in order and reselects it. Passing silent skips the prompt about creating
        /// another item, so Closing is never set on that path. Failure is signalled through Error,
        /// not a return value, so callers check Error after calling.
        /// </summary>
        public void Save(bool silent=false)
        {
            try
            {
                using (new WpfHourGlass())
                {
                    // IsNew is read before DoSave because a saved CSLA object is no longer new;
                    // the captured value picks between adding the item and replacing it.
                    bool newModel = Model.IsNew;
                    DoSave();
                    // The rest runs only when DoSave left no Error; otherwise the parent
                    // collection and the selection are left as they were.
                    if (Error == null)
                    {
                        // Answering No marks the editor as closing; CommandSave_Executed then
                        // closes instead of creating a new item.
                        if (!silent && Util.MessageBox("Dados salvos com sucesso! Deseja criar um novo item?", Util.App.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.None) == MessageBoxResult.No)
                        {
                            Closing = true;
                        }

                        // Deste ponto em diante, passamos a bloquear as ações de atualização do campo SCHAIdentification tendo em vista que é feito um reposicionamento do objeto
                        Parent.BypassDISCAVFEXActions = true;
                        // Atualiza a coleção do pai mas com risco de ter itens inválidos
                        if (newModel)
                        {
                            // BypassDISCAVFEXActions stays true through the add and reorder and is
                            // reset in the finally, even when an exception is thrown. A new item
                            // is simply added, and ReorderModel then places it in the parent's
                            // order.
                            Parent.Model.Add(Model);
                            Parent.ReorderModel();
                        }
                        else // Registro antigo
                        {
                            // Antes vamos remover...
                            Parent.RemoveDISCAVFEX(Model.Id);
                            // ....para depois adicioná-lo.
                            Parent.Model.Add(Model);
                            // For an existing record RemoveDISCAVFEX first takes the entry with
                            // this Id out, so the parent never lists the same Id twice once the
                            // saved instance is added and reordered.
                            Parent.ReorderModel();
                        }

                        // Foco OFF
                        Dispatcher.BeginInvoke(new Action<object>((o) =>
                        {
                            // Both actions are queued at ApplicationIdle and run in the order
                            // queued, after the add and reorder above, so IsSelected goes false
                            // then true and bindings see a change even when the item was already
                            // selected.
                            Model.IsSelected = false;
                        }), DispatcherPriority.ApplicationIdle, (object)null);
                        // Foco ON
                        Dispatcher.BeginInvoke(new Action<object>((o) =>
                        {
                            Model.IsSelected = true;
                        }), DispatcherPriority.ApplicationIdle, (object)null);

                    }
                }
            }
            finally
            {
                // O registro está salvo e pode reativar a ação de atualização de código
                Parent.BypassDISCAVFEXActions = false;
            }
        }
        #endregion Comandos

        #region IDragDropViewModel Members
        public bool ControlKeyPressed
        {
            get;
            set;
        }
        #endregion
        
        #region IFocusedObject Members
        /// <summary>
        /// HandleMouseMove compares this value with UAFocusedObjectType members to pick the drag
        /// source; while it is null dragging is off.
        /// </summary>
        public object FocusedObject
        {
            get;
            set;
        }
        #endregion

        #region IDropTarget Members
        
        public void HandleDrop(object data)
        {
            // Não é usado aqui. Tratado na view, onde os objetos que recebem os itens estão localizados
        }

        /// <summary>
        /// Accepts a drag only when argdata is an IDataObject that carries data under the format
        /// name typeof(AVF).ToString(), answering Move; null, any other argument type or any other
        /// format gets None.
        /// </summary>
        public void HandleDragEnter(object argdata, out DragDropEffectsVM effect)
        {
            IDataObject dt = argdata as IDataObject;
            if (dt == null)
            {
                effect = DragDropEffectsVM.None;
                return;
            };
            if (dt.GetDataPresent(typeof(AVF).ToString()))
            {
                effect = DragDropEffectsVM.Move;
                return;
            }
            effect = DragDropEffectsVM.None;
            return;
        }

        /// <summary>
        /// Decides what a mouse move may start dragging, checked in order: no focused object,
        /// TargetType equal to the formula box, or the formula box as focused object each give no
        /// data and None; the factor list with a selection yields SelectedAVF with Copy; the
        /// function list with a selection yields SelectedFunction with Copy.
        /// </summary>
        public void HandleMouseMove(out Object data, out DragDropEffectsVM effect)
        {
            // Se não há um objeto com foco, não processa Drag & Drop
            if (FocusedObject == null)
            {
                data = null;
                effect = DragDropEffectsVM.None;
                return;
            }

            // This test looks at TargetType, not FocusedObject, so a formula-box target blocks
            // dragging whichever list holds the focus.
            if (TargetType == UAFocusedObjectType.DISCAVFEX_TxtFormula)
            {
                data = null;
                effect = DragDropEffectsVM.None;
                return;
            }
            // O campo da fórmula não é origem de Drag & Drop
            if (FocusedObject.Equals(UAFocusedObjectType.DISCAVFEX_TxtFormula))
            {
                data = null;
                effect = DragDropEffectsVM.None;
                return;
            }
            if ((FocusedObject.Equals(UAFocusedObjectType.DISCAVFEX_AVFList)) && (SelectedAVF != null))
            {
                // The format name is the full type name returned by ToString, and a drop target
                // must ask for exactly that string to read the AVFListVM back.
                data = new DataObject(typeof(AVFListVM).ToString(), SelectedAVF);
                effect = DragDropEffectsVM.Copy;
                return;
            }
            if ((FocusedObject.Equals(UAFocusedObjectType.DISCAVFEX_FunctionList)) && (SelectedFunction != null))
            {
                // Empacota os dados
                data = new DataObject(typeof(Function).ToString(), SelectedFunction);
                effect = DragDropEffectsVM.Copy;
                return;
            }
            // Reached when the focused list has no selection or the focus is somewhere else, so
            // both out values are still assigned before returning.
            data = null;
            effect = DragDropEffectsVM.None;
        }

        /// <summary>
        /// When this equals DISCAVFEX_TxtFormula, HandleMouseMove returns no drag data before it
        /// even looks at FocusedObject.
        /// </summary>
        public UAFocusedObjectType TargetType
        {
            get;
            set;
        }

        #endregion IDropTarget Members
    }
}
