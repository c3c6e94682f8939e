/*
 * Configures AutoMapper maps from product, specials and family models to their view types. All
 * three product kinds map to the same VueProduit.
 */
using AutoMapper;
using AutoMapper.Configuration;
using MercuDynDonnees.Modeles;
using MercuDynDonnees.Modeles.Familles;
using MercuDynDonnees.Modeles.Produit;
using MercuDynDonnees.Vues;
using MercuDynDonnees.Vues.Mercuriale;

namespace MercuDynDonnees.Infrastructure
{
    public class MappingProfile : MapperConfigurationExpression
    {
        public MappingProfile()
        {
            // Because the three product maps share one target, TypeProduit records the source
            // class as a fixed string.
            CreateMap<Produit, VueProduit>().ForMember(x => x.TypeProduit, o => o.MapFrom(s => "Produit"));
            
            CreateMap<ProduitClient, VueProduit>().ForMember(x => x.TypeProduit, o => o.MapFrom(s => "ProduitClient"));
            CreateMap<ProduitLocal, VueProduit>().ForMember(x => x.TypeProduit, o => o.MapFrom(s => "ProduitLocal"));
            CreateMap<Speciaux, VueSpeciaux>();
            CreateMap<Famille, VueFamille>();
        }
    }
}
