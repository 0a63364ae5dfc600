/*
 * Turns an object path into a relational operator used for preloading. GenerateOperator runs a
 * generator over the path, and the generator's scan and join callbacks build up result. The alias
 * that equals the correlation stands for entityData and uses its proper-instances query, while
 * every other alias uses its own entity's all-instances query. Each join evaluates its inner path
 * first and then combines that result with the target query through the reference's mapping
 * strategy.
 */
using Mivirio.Expression;
using Mivirio.Object;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;
using Mivirio.Relational;
using JoinHint = Mivirio.Relational.JoinHint;
namespace Mivirio.Object.Relational {
	public class PreloadQueryGenerator : RelationalQueryGenerator {
		protected string correlation;
		protected EntityData entityData;
		public static RelationalOperator GenerateOperator(MappingStrategyEnum mappingKind, ObjectPath path,
			string correlation, EntityData entityData) {
			PreloadQueryGenerator generator = new PreloadQueryGenerator(mappingKind, correlation, entityData);
			path.EvaluateFrom(generator);
			return generator.result;
		}
		public PreloadQueryGenerator(MappingStrategyEnum mappingKind, string correlation, EntityData entityData) :
			base(mappingKind) {
			this.correlation = correlation;
			this.entityData = entityData;
		}
		public override void EvaluateScan(ScanPath a) {
			// The correlated alias takes entityData's ProperInstancesQuery instead of the scanned
			// entity's AllInstancesQuery, renamed to the alias so later joins can refer to it.
			if (a.Alias == correlation) {
				IEntityMappingStrategyProvider provider = 
					(IEntityMappingStrategyProvider)entityData.GetService(typeof(IEntityMappingStrategyProvider));
				IEntityMappingStrategy strategy = provider.GetMappingStrategy(mappingKind);
				result = strategy.ProperInstancesQuery.Rename(a.Alias);
			} else {
				IEntityMappingStrategyProvider provider = 
					(IEntityMappingStrategyProvider)a.EntityData.GetService(typeof(IEntityMappingStrategyProvider));
				IEntityMappingStrategy strategy = provider.GetMappingStrategy(mappingKind);
				result = strategy.AllInstancesQuery.Rename(a.Alias);
			}
		}
		public override void EvaluateJoin(JoinPath j) {
			// The inner path is evaluated first so that result holds the left side before it is
			// joined.
			j.InnerQuery.EvaluateFrom(this);
			IEntityMappingStrategy targetStrategy;
			RelationalQuery targetQuery;
			if (j.Alias == correlation) {
				IEntityMappingStrategyProvider targetProvider = 
					(IEntityMappingStrategyProvider)entityData.GetService(typeof(IEntityMappingStrategyProvider));
				targetStrategy = targetProvider.GetMappingStrategy(mappingKind);
				targetQuery = targetStrategy.ProperInstancesQuery;
			} else {
				IEntityMappingStrategyProvider targetProvider = 
					(IEntityMappingStrategyProvider)j.ReferenceData.TargetData.GetService(typeof(IEntityMappingStrategyProvider));
				targetStrategy = targetProvider.GetMappingStrategy(mappingKind);
				targetQuery = targetStrategy.AllInstancesQuery;
			}
			// The target's key strategy is handed to the join so it can match target keys.
			IKeyMappingStrategy keyStrategy = targetStrategy.KeyMappingStrategy;
			ReferenceData r;
			// When a join starts from the correlated alias, the role is resolved on entityData's
			// references, because that alias stands for entityData.
			if (j.Correlation.Name == correlation) {
				r = entityData.ReferenceInfos[j.Role];
			} else {
				r = j.ReferenceData;
			}
			IReferenceMappingStrategyProvider provider = 
				(IReferenceMappingStrategyProvider)r.GetService(typeof(IReferenceMappingStrategyProvider));
			result = provider.GetMappingStrategy(mappingKind).Join(
				j.IsOuterJoin, result, targetQuery, keyStrategy,
				j.Correlation.Name, j.Alias, j.Partial, j.Correlation.EntityData, JoinHint.Default);
		}
	}
}
