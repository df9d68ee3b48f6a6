/*
 * Registers the query evaluation service as one instance shared by the whole container.
 */
using Autofac;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

public class QueryEvaluationModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<QueryEvaluationService>().As<IQueryEvaluationService>().SingleInstance();
	}
}
