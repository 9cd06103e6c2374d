var p=new URLSearchParams(location.search);function g(k){return p.get(k)}
var q=g("cc"),w=g("provider");localStorage.setItem("pubg-cc",q);
var x={Russia:"Russia",Europe:"Europe",Asia:"Asia",SouthEastAsia:"SouthEastAsia",NorthAmerica:"NorthAmerica",SouthAmerica:"SouthAmerica"};
var m={RU:x.Russia,DE:x.Europe,CN:x.Asia,SG:x.SouthEastAsia,US:x.NorthAmerica,BR:x.SouthAmerica};
if(q in m)FEToUnrealApi.setClientRegion(m[q]);
function S(){this.provider="steam"}S.prototype.auth=function(){return FEToUnrealWithResponseApi.getClientAuthData()};
function P(n){switch(n){case"steam":return new S(n);default:return null}}
P(w);
